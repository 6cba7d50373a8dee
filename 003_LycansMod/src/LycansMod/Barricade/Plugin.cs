using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using LycansMods.Shared;

namespace LycansMod.Barricade
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.Barricade";
        public const string PLUGIN_NAME = "LycansMod.Barricade";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}

namespace LycansMod.Barricade
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid, Name and Version feed the BepInPlugin attribute; the Guid also keys the mod
        /// registry and the network requests.
        /// </summary>
        public const string Guid = "lycans.barricade";
        public const string Name = "Lycans Barricade";
        public const string Version = "1.0.0";
        public const string Status = "stable";

        // Rang sur l'interaction et sur la cible du viseur.
        private const int InteractPriority = 66;
        private const int ObjectTargetPriority = 66;
        // Rang de la règle de déplacement (pas de déplacement pendant la pose).
        private const int CanMovePriority = 160;
        // Rang du nettoyage à l'entrée en avant-partie.
        private const int PregamePriority = 113;

        /// <summary>
        /// All settings are bound in Awake; the properties below read them, so they only work once
        /// the plugin has loaded past the DevMode guard.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _hp;
        private static ConfigEntry<int> _wolfDamage;
        private static ConfigEntry<int> _humanDamage;
        private static ConfigEntry<float> _buildSeconds;
        private static Sprite _icon;

        // 60 PV par défaut : sous la porte verrouillée du jeu (80).
        public static int MaxHp { get { return Mathf.Clamp(_hp.Value, 1, 999); } }

        // Dégâts et faim d'un coup sur une barricade : par défaut, un humain
        // fait 5, un loup 10.
        public static int WolfDamage { get { return Mathf.Max(1, _wolfDamage.Value); } }
        public static int HumanDamage { get { return Mathf.Max(1, _humanDamage.Value); } }
        /// <summary>
        /// Hunger per hit is fixed and is not tied to the damage settings.
        /// </summary>
        public static int WolfHunger { get { return 6; } }
        public static int HumanHunger { get { return 3; } }

        /// <summary>
        /// The config file accepts 1 to 20 s, but the in-game panel only offers 1 to 15 s.
        /// </summary>
        public static float BuildSeconds { get { return Mathf.Clamp(_buildSeconds.Value, 1f, 20f); } }

        // Sprite de l'icône de l'objet, construit une fois.
        public static Sprite IconSprite { get { return _icon != null ? _icon : (_icon = MakeIcon()); } }

        private void Awake()
        {
            Log.Use(Logger);
            // Returning here skips every Config.Bind, so the static settings stay null for this
            // session.
            if (!DevMode.Guard(this, Name, Status)) return;

            _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (en développement).");
            _hp = Config.Bind("Général", "PointsDeVie", 60, "PV d'une barricade (porte verrouillée du jeu : 80).");
            _buildSeconds = Config.Bind("Général", "DureePoseSecondes", 4f, "Temps de pose (touche maintenue).");
            _wolfDamage = Config.Bind("Général", "DegatsLoup", 10, "Dégâts d'un coup de loup (jeu, sur une porte : 10).");
            _humanDamage = Config.Bind("Général", "DegatsHumain", 5, "Dégâts d'un coup d'humain (jeu, sur une porte : 5).");
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            // Textes d'interaction, par langue.
            Translations.Add("BARRICADE_UI_BUILD",
                             "Maintenir [{1}] : barricader",
                             "Hold [{1}]: barricade",
                             "[{1}] halten: verbarrikadieren",
                             "Mantén [{1}]: atrancar",
                             "[{1}] basılı tut: barikat kur",
                             "Tieni premuto [{1}]: barricare");
            Translations.Add("BARRICADE_UI_HIT",
                             "Frapper la barricade",
                             "Hit the barricade",
                             "Barrikade schlagen",
                             "Golpear la barricada",
                             "Barikata vur",
                             "Colpisci la barricata");

            ModRegistry.Register(Guid, new string[] { "item:barricade" });
            ModConfigRegistry.RegisterMod(Name,
                () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("items", "Des planches pour barricader les ouvertures sans porte des maisons.")
                .Wiki(
                    "<b>Nouvel objet</b>\n" +
                    "Les <b>Planches</b> : devant une <b>ouverture sans porte</b> (elle s'affiche en " +
                    "surbrillance), <b>maintiens</b> la touche d'objet pour la barricader, planche par " +
                    "planche.\n" +
                    "• Tu ne bouges plus pendant la pose ; relâcher l'annule (tu gardes les planches).\n" +
                    "• La barricade <b>bloque le passage</b> de tout le monde.\n" +
                    "• <b>Tout le monde peut la casser</b> à coups de pied : 60 PV, un loup fait 10 dégâts, " +
                    "un humain 5 (et ça creuse la faim, comme sur une porte).")
                .AddInt("Points de vie", () => _hp.Value, v => _hp.Value = v, 10, 300, "PV d'une barricade (porte verrouillée du jeu : 80).")
                .AddFloat("Durée de pose (s)", () => _buildSeconds.Value, v => _buildSeconds.Value = v, 1f, 15f, "Temps de pose, touche maintenue.")
                .AddInt("Dégâts d'un loup", () => _wolfDamage.Value, v => _wolfDamage.Value = v, 1, 100, "Jeu, sur une porte : 10.")
                .AddInt("Dégâts d'un humain", () => _humanDamage.Value, v => _humanDamage.Value = v, 1, 100, "Jeu, sur une porte : 5.");
            // Registered after all fields are added to the mod's config entry.
            ModConfigPanel.EnsureInstalled();

            // Spots must be loaded before the item is defined, because its availability test reads
            // Spots.All.Count.
            Spots.Load();
            // Rechargement du fichier en jeu.
            AppDomain.CurrentDomain.SetData("lycans.barricade.reload", (Action)Spots.Load);
            gameObject.AddComponent<Barricades>();

            CustomItems.Define("PlanksItem", typeof(PlanksItem), BuildVisual, 1f,
                () => _enabled.Value && Spots.All.Count > 0);

            // --- Réseau ---
            // build : un joueur, un emplacement ; stop : fin de pose sur un
            // emplacement ; hp : PV d'une barricade.
            ActionRequests.Register("barricade.build", (player, index, at) => Barricades.OnBuild(player, index, at.x));
            ActionRequests.Register("barricade.stop", (player, index, _) => Barricades.OnStop(index));
            // On this channel the "index" argument carries an HP value, not a spot index.
            ActionRequests.Register("barricade.hp", (player, value, _) => Barricades.OnHp(value));
            // Annulation de la pose et coups sur une barricade.
            ActionRequests.Register("barricade.cancel", (player, _, __) => Barricades.ServerCancel(player));
            // Hits go to the host, which applies damage and hunger there instead of on each
            // client.
            ActionRequests.Register("barricade.hit", (player, index, _) => Barricades.ServerHit(player, index));

            // Fin de manche : plus de pose en cours ni de barricades.
            GameStateRules.AfterEnter(GameState.EGameState.Pregame, PregamePriority, Name, _ => Barricades.Clear());

            // Pas de déplacement pendant la pose.
            CanMoveRules.Decide(CanMovePriority, Name,
                p => Barricades.IsBuilding(p) ? CanMoveDecision.Deny : CanMoveDecision.NoOpinion);

            // Viser une barricade debout, à portée : elle devient la cible et
            // le texte « frapper » s'affiche.
            ObjectTargetRules.Offer(ObjectTargetPriority, Name, ctx =>
            {
                BarricadeTag tag = ctx.Target != null ? ctx.Target.GetComponentInParent<BarricadeTag>() : null;
                // Beyond 2.5 units, or once the barricade is down, other rules can still claim the
                // target.
                if (tag == null || !Barricades.IsUp(tag.Index) || ctx.Distance > 2.5f) return false;
                ctx.Target = tag.gameObject;
                GameManager.Instance.gameUI.UpdateInteraction("BARRICADE_UI_HIT", Color.white,
                    Managers.InputActionName.Interact);
                return true;
            });

            // Coup de pied sur une barricade debout, en cours de partie : le
            // coup est envoyé à l'hôte.
            InteractRules.Before(InteractPriority, Name, ctx =>
            {
                BarricadeTag tag = ctx.Target != null ? ctx.Target.GetComponentInParent<BarricadeTag>() : null;
                if (tag == null || !Barricades.IsUp(tag.Index) || GameManager.State.Current != GameState.EGameState.Play) return;
                // Marking it handled stops later rules, including the game's kick, from acting on
                // the same press.
                ctx.Handled = true;   // les autres mods ne touchent pas
                // Only the sending side issues the request, so one kick is never sent twice.
                if (ActionRequests.ShouldSendFrom(ctx.Player))
                    ActionRequests.Request("barricade.hit", ctx.Player, tag.Index, default(Vector3));
            });

            // Texte d'interaction de pose, recalculé après chaque visée.
            On.PlayerController.UpdateRayCast += (orig, self, target, distance) =>
            {
                // orig runs first so the game's own target and hint are set; the build hint then
                // only fills in when nothing is targeted.
                orig(self, target, distance);
                ShowBuildHint(self);
            };
            On.PlayerController.ClearRayCast += (orig, self) =>
            {
                orig(self);
                ShowBuildHint(self);
            };

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}, {Spots.All.Count} emplacement(s)).");
        }

        private static void ShowBuildHint(PlayerController self)
        {
            // Only the local player sees the hint; any aimed object takes precedence over it.
            if (self == null || self != PlayerController.Local || self._targetObject != null) return;
            if (self.IsAiming) return;
            if (!(self.Item is PlanksItem) || Barricades.IsBuilding(self)) return;   // déjà en cours
            // A negative result means no free spot is in range.
            if (Barricades.FreeSpotNear(self) < 0) return;
            if (GameManager.LocalGameState != GameState.EGameState.Play) return;
            GameManager.Instance.gameUI.UpdateInteraction("BARRICADE_UI_BUILD",
                new Color(1f, 0.85f, 0.4f), Managers.InputActionName.ItemAction, ItemKeyLabel());
        }

        // Étiquette de la touche d'objet lue depuis le jeu : celle du clavier,
        // ou celle de la manette si le joueur s'en sert.
        private static string ItemKeyLabel()
        {
            try
            {
                // The label shows the ItemAction binding, the action the hint itself is keyed to.
                var action = Managers.InputManager.Instance.GetInputAction(Managers.InputActionName.ItemAction);
                bool isGamepad = Managers.InputManager.Instance.IsGamepad();
                for (int i = 0; i < action.bindings.Count; i++)
                {
                    var b = action.bindings[i];
                    if (b.isComposite || b.isPartOfComposite || string.IsNullOrEmpty(b.effectivePath)) continue;
                    bool bindingGamepad = b.effectivePath.StartsWith("<Gamepad>")
                                       || b.effectivePath.StartsWith("<XInputController>")
                                       || b.effectivePath.StartsWith("<DualShockGamepad>")
                                       || b.effectivePath.Contains("Joystick");
                    // Only bindings from the same device family as the current input are kept; the
                    // first match wins.
                    if (bindingGamepad != isGamepad) continue;
                    return action.GetBindingDisplayString(i);
                }
            }
            catch (Exception e) { Log.Throttled("barricade.key", 60f, "[Barricade] Touche d'objet illisible : " + e.Message); }
            // Shown when no binding matches or reading the bindings throws.
            return "?";
        }

        // L'objet planches : trois planches empilées, légèrement tournées.
        private static GameObject BuildVisual()
        {
            return ItemVisuals.Build("PlanksVisual",
                new ItemVisuals.Part(PrimitiveType.Cube,
                    new Vector3(0f, 0.030f, 0f), new Vector3(0.70f, 0.040f, 0.14f), new Color(0.45f, 0.30f, 0.17f)),
                new ItemVisuals.Part(PrimitiveType.Cube,
                    new Vector3(0f, 0.075f, 0.020f), new Vector3(0.70f, 0.040f, 0.14f), new Color(0.38f, 0.25f, 0.14f), new Vector3(0f, 8f, 0f)),
                new ItemVisuals.Part(PrimitiveType.Cube,
                    new Vector3(0f, 0.120f, -0.010f), new Vector3(0.70f, 0.040f, 0.14f), new Color(0.50f, 0.34f, 0.20f), new Vector3(0f, -6f, 0f)));
        }

        // Icône peinte en code : trois planches en biais, clouées aux deux bouts.
        private static Sprite MakeIcon()
        {
            // The lambda gets x and y in 0..1 and returns a colour for that point; anything off
            // the planks is transparent.
            return ItemVisuals.Icon((x, y) =>
            {
                Color wood = new Color(0.62f, 0.42f, 0.24f);
                Color shade = new Color(0.40f, 0.26f, 0.14f);
                Color nail = new Color(0.75f, 0.75f, 0.78f);
                // Trois planches presque horizontales ; la deuxième penche
                // dans l'autre sens.
                for (int i = 0; i < 3; i++)
                {
                    // Plank centres sit at y = 0.28, 0.50 and 0.72.
                    float cross = (0.28f) + i * 0.22f;                 // hauteur de la planche
                    // The slope is centred on x = 0.5, so each plank tilts about its midpoint; for
                    // example at x = 0.9 the middle plank drops by 0.048.
                    float offset = (i == 1 ? -0.12f : 0.10f) * (x - 0.5f);
                    float dist = Mathf.Abs(y - cross - offset);
                    if (x > 0.1f && x < 0.9f && dist < 0.075f)
                    {
                        // les deux clous aux extrémités de la planche
                        if ((Mathf.Abs(x - 0.2f) < 0.03f || Mathf.Abs(x - 0.8f) < 0.03f) && dist < 0.025f) return nail;
                        // The outer 0.02 of each 0.075 half-thickness is painted darker as an
                        // edge.
                        return dist > 0.055f ? shade : wood;
                    }
                }
                return Color.clear;
            });
        }
    }
}
