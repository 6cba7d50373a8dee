/*
 * Lets a player switch a lantern by interacting with it, and makes every client show the change.
 * In Awake the plugin binds its settings, adds translations and registers with the shared mod
 * registries. It then adds a targeting rule that shows the on/off prompt, and an interaction rule
 * that sends a toggle request carrying the lantern's position. The toggle handler finds the
 * lantern again by that position and broadcasts a set action with the opposite state. Apply then
 * switches nearby lanterns and decor lights. Two hooks keep `Lantern.active` in step with every
 * `Switch` call and keep scene lights dark near any lantern that is off.
 */
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using System;
using System.Linq;
using Managers;
using UnityEngine;

namespace LycansMod.Lanterns
{
    /// <summary>
    /// Interaction des lanternes, avec propagation aux lumieres decoratives proches.
    /// </summary>
    [BepInPlugin("lycans.lanterns", "Lycans Lanterns", "1.0.5")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.lanterns";
        public const string Name = "Lycans Lanterns";
        public const string Version = "1.0.5";
        /// <summary>Lifecycle marker (status).</summary>
        public const string Status = "test"; // statut de cycle de vie

        /// <summary>
        /// Priority this mod passes to ObjectTargetRules.Offer when it registers its lantern
        /// targeting rule.
        /// </summary>
        private const int TargetPriority = 30;
        private const int InteractPriority = 65;
        /// <summary>
        /// Both action names must match between the Request/Broadcast calls and the Register
        /// handlers below, or the messages go unhandled.
        /// </summary>
        private const string ToggleAction = ("lantern." + "toggle");
        private const string SetAction = ("lantern." + "set");
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _lightRadius;
        /// <summary>
        /// Actions carry a position rather than a reference, so Find accepts only a lantern within
        /// this many metres of that position.
        /// </summary>
        private const float MatchDistance = 1f;
        /// <summary>
        /// Every lantern within this distance of the target switches together with it, including
        /// the target itself.
        /// </summary>
        private const float SwitchRadius = 2f;

        private void Awake()
        {
            LycansMods.Shared.Log.Use(Logger);
            // When the guard refuses, nothing below is bound or registered, so the hooks and rules
            // never run with null config entries.
            if (!DevMode.Guard(this, Name, Status))
            {
                return;
            }
            _enabled = Config.Bind("Général", "Active", true, "");
            _lightRadius = Config.Bind("Général", "RayonLumieres", 3f, "Les lumières à cette distance de la lanterne s'allument / s'éteignent avec elle.");
            Translations.Add("UI_CALRINEX_OFF_LANTERN", "Éteindre la lanterne", "Turn off lantern", "Laterne löschen", "Apagar el farol", "Feneri söndür", "Spegni la lanterna");
            Translations.Add("UI_CALRINEX_ON_LANTERN", "Allumer la lanterne", "Turn on lantern", "Laterne anzünden", "Encender el farol", "Feneri yak", "Accendi la lanterna");
            ModRegistry.Register(Guid, new[] { "world:lanterns" });
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("items", "Allumer et éteindre les lanternes et les lumières autour.")
                .Wiki("<b>Objets</b>\nVise une lanterne et appuie sur la touche d'interaction : tu l'<b>allumes ou l'éteins</b>, avec les lumières proches. Tout le monde voit le changement.\nAu passage jour/nuit, le jeu rallume ou éteint toutes les lanternes comme d'habitude.\n<i>Astuce :</i> éteindre les lumières aide à se cacher… et à chasser.")
                .AddFloat("Rayon des lumières (m)", () => _lightRadius.Value, v => _lightRadius.Value = v, 0f, 15f);
            ModConfigPanel.EnsureInstalled();
            ObjectTargetRules.Offer(TargetPriority, Name, context =>
            {
                // GetComponentInParent lets aiming at any child part of a lantern still count as
                // aiming at that lantern.
                Lantern lantern = _enabled.Value && context.Target != null ? context.Target.GetComponentInParent<Lantern>() : null;
                if (lantern == null)
                {
                    return false;
                }

                context.Target = lantern.gameObject;
                // The prompt names the opposite action: a lit lantern shows the "turn off" text.
                GameManager.Instance.gameUI.UpdateInteraction(IsOn(lantern) ? "UI_CALRINEX_OFF_LANTERN" : "UI_CALRINEX_ON_LANTERN", Color.white, InputActionName.Interact);
                return true;
            });
            InteractRules.Before(InteractPriority, Name, context =>
            {
                Lantern lantern = _enabled.Value && context.Target != null ? context.Target.GetComponentInParent<Lantern>() : null;
                if (lantern == null) return;
                // Outside the Play state the interaction is left unhandled, so other rules or the
                // game can still process it.
                if (GameManager.State.Current != GameState.EGameState.Play) return;
                // Handled is set even when this client sends no request, so the interaction is
                // consumed either way.
                context.Handled = true;
                if (ActionRequests.ShouldSendFrom(context.Player))
                {
                    // The integer argument is unused for toggles; only the lantern's position
                    // identifies the target.
                    ActionRequests.Request(ToggleAction, context.Player, 0, lantern.transform.position);
                }
            });
            ActionRequests.Register(ToggleAction, (player, _, position) =>
            {
                Lantern lantern = Find(position);
                if (_enabled.Value && lantern != null)
                {
                    // The state to set is the inverse of the current one: a lit lantern (IsOn
                    // true) broadcasts 0, which turns it off everywhere.
                    ActionRequests.Broadcast(SetAction, player, IsOn(lantern) ? 0 : 1, lantern.transform.position);
                }
            });
            ActionRequests.Register(SetAction, (_, on, position) =>
            {
                // Find can return null when no lantern lies within MatchDistance, and Apply then
                // does nothing.
                Apply(Find(position), on != 0);
            });
            On.Lantern.Switch += (orig, self, on) =>
            {
                orig(self, on);
                // Records the requested state after every Switch call, whatever its source, so
                // IsOn and NearOffLantern read the last switched state.
                self.active = on; // etat logique lu par IsOn
            };
            On.LightingManager.UpdateLight += (orig, self, sceneLight) =>
            {
                orig(self, sceneLight);
                // This runs after the game's own update, so it only overrides lights that the game
                // has left enabled.
                if (!_enabled.Value || sceneLight == null || sceneLight.lightComponent == null || !sceneLight.lightComponent.enabled)
                {
                    return;
                }

                Vector3 position = sceneLight.transform.position;
                if (NearOffLantern(self, position))
                {
                    // Because this runs each time UpdateLight runs, a light within the radius of
                    // an off lantern stays dark even if the game re-enables it.
                    sceneLight.lightComponent.intensity = 0f;
                    sceneLight.lightComponent.enabled = false;
                }
            };
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        /// <summary>
        /// Returns the lantern nearest to the position, or null when the scene has none or the
        /// nearest one is more than 1 m away; with lanterns at 0.4 m and 3 m, the 0.4 m one is
        /// returned.
        /// </summary>
        private static Lantern Find(Vector3 position)
        {
            Lantern[] all = UnityEngine.Object.FindObjectsOfType<Lantern>();
            Lantern nearest = all.OrderBy(l => Vector3.Distance(l.transform.position, position)).FirstOrDefault();
            return nearest != null && Vector3.Distance(nearest.transform.position, position) <= MatchDistance ? nearest : null;
        }

        private static bool IsOn(Lantern lantern)
        {
            return lantern.active;
        }

        private static Lantern[] Lanterns()
        {
            // Prefers the lighting manager's cached array and searches the scene only when that
            // array or the manager is missing.
            if (GameManager.LightingManager != null && GameManager.LightingManager._lanterns != null)
            {
                return GameManager.LightingManager._lanterns;
            }

            return UnityEngine.Object.FindObjectsOfType<Lantern>();
        }

        private static bool NearOffLantern(LightingManager manager, Vector3 position)
        {
            float radius = _lightRadius.Value;
            Lantern[] lanterns = manager._lanterns ?? Lanterns();
            foreach (Lantern lantern in lanterns)
            {
                // With a radius of 3, an off lantern 2.5 m from the light suppresses it; with a
                // radius of 0, only a lantern at the exact same position does.
                if (lantern != null && !lantern.active && Vector3.Distance(lantern.transform.position, position) <= radius)
                {
                    return true;
                }
            }

            return false;
        }

        private static void Apply(Lantern target, bool on)
        {
            if (target == null)
            {
                return;
            }
            Vector3 position = target.transform.position;
            // First pass: lanterns within SwitchRadius of the target switch through Switch, which
            // the hook above mirrors into active.
            foreach (Lantern lantern in Lanterns())
            {
                if (lantern != null && Vector3.Distance(lantern.transform.position, position) <= SwitchRadius)
                {
                    lantern.Switch(on);
                }
            }
            float radius = _lightRadius.Value;
            // The true argument includes lights on inactive objects, so their enabled state is set
            // too.
            foreach (Light light in UnityEngine.Object.FindObjectsOfType<Light>(true))
            {
                // Directional lights and lights carrying CustomLight are never touched; the
                // remaining lights must pass IsDecor.
                if (light != null && light.type != LightType.Directional && light.GetComponent<CustomLight>() == null && IsDecor(light, target))
                {
                    // Child lights of the target switch at any distance; other decor lights switch
                    // only within the configured radius.
                    if (light.transform.IsChildOf(target.transform) || Vector3.Distance(light.transform.position, position) <= radius)
                    {
                        light.enabled = on;
                    }
                }
            }
        }

        // Seules les lumieres decoratives de la lanterne cible : ses enfants, ou une autre
        // lumiere de sa scene qui n'appartient ni a un joueur ni a un objet reseau.
        private static bool IsDecor(Light light, Lantern target)
        {
            if (light.transform.IsChildOf(target.transform))
            {
                return true;
            }
            if (light.gameObject.scene != target.gameObject.scene)
            {
                return false;
            }
            // The true arguments also search inactive parents, so a light under a disabled player
            // or network object is still excluded.
            return light.GetComponentInParent<PlayerController>(true) == null
                && light.GetComponentInParent<NetworkObject>(true) == null;
        }
    }
}
