/*
 * BepInEx entry point that installs each core hook in turn. Awake first sends logging to the
 * plugin's logger and stops if DevMode.Guard refuses. It then binds the config entries and
 * installs each extension through Install, which catches and logs any exception so one failing
 * hook leaves the others working. Connection settings are bound before the installers that use
 * them and passed as lambdas, so each read sees the current value.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Core
{
    /// <summary>
    /// Point d'entrée : installe chaque extension séparément, pour qu'une
    /// méthode du jeu qui a changé ne bloque pas les autres.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.core";
        public const string Name = "Lycans Core";
        public const string Version = "1.0.11";
        public const string Status = "stable";

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard refuses, nothing is installed and the load message is not logged.
            if (DevMode.Guard(this, Name, Status) == false)
            {
                return;
            }

            ConfigEntry<string> language = Config.Bind(
                "Général",
                "Langue",
                "auto",
                new ConfigDescription(
                    "Langue des textes des mods : auto (langue du jeu, sinon de Windows), fr, en, de, es, tr, it.",
                    new AcceptableValueList<string>("auto", "fr", "en", "de", "es", "tr", "it")));
            // The callback lets the value be written back into the config entry.
            Translations.PublishLanguageSetting(language.Value, v => language.Value = v);

            Config.Bind(
                "Général",
                "ModeDev",
                false,
                "Charge aussi les mods en développement (dev) et les outils privés (debug, carte, calibrage). Tous les joueurs doivent avoir le même réglage.");

            Install("Déplacement", MovementCore.Install);
            Install("Récolte", LootCore.Install);
            Install("États de partie", StateCore.Install);
            Install("Interaction", InteractCore.Install);
            Install("Visée d'un joueur", PlayerTargetCore.Install);
            Install("Rayon de visée", InteractRayCore.Install);
            Install("Visée d'un objet", ObjectTargetCore.Install);
            Install("Droit de bouger", CanMoveCore.Install);
            Install("Dépouillement des votes", VoteCore.Install);
            Install("Fin de partie", EndGameCore.Install);
            Install("Éclairage", LightingCore.Install);
            Install("Apparition des objets", ItemSpawnCore.Install);
            Install("Objets des mods", CustomItemsCore.Install);
            Install("Effets de potion", EffectsCore.Install);
            Install("Taille des joueurs", PlayerScaleCore.Install);
            Install("Animations des mods", AnimationsCore.Install);
            Install("Réplication des réglages", () => ModNetworkHub.Register<ConfigSync>());
            Install("Actions réseau des mods", ActionRouter.Install);

            Install("Lanternes sans fuite de matériaux", () =>
            {
                On.Lantern.Switch += (orig, self, on) =>
                {
                    MeshRenderer renderer = self._meshRenderer;
                    if (renderer == null)
                    {
                        orig(self, on);
                        return;
                    }

                    // sharedMaterials hands back an array that is edited and assigned back, which
                    // avoids the per-renderer material copies that the materials property creates.
                    Material[] materials = renderer.sharedMaterials;
                    if (materials.Length == 0)
                    {
                        // With no materials the game's switch is not called either.
                        return;
                    }

                    // Seul le dernier matériau change ; une copie laissée
                    // par le jeu est détruite.
                    Material previous = materials[materials.Length - 1];
                    materials[materials.Length - 1] = on ? self._onMaterial : self._offMaterial;
                    renderer.sharedMaterials = materials;

                    // Only a copy named with the "(Instance)" suffix is destroyed. The two shared
                    // on/off materials are never destroyed.
                    if (previous != null
                        && previous != self._onMaterial
                        && previous != self._offMaterial
                        && previous.name.EndsWith("(Instance)", StringComparison.Ordinal))
                    {
                        Destroy(previous);
                    }
                };
            });

            Install("Caméra figée sous les panneaux", () =>
            {
                On.LocalCameraHandler.SetViewInputVector += (orig, self, view) =>
                {
                    // While any panel is open, the game gets a zero view vector, so the camera
                    // does not turn.
                    orig(self, CursorControl.AnyPanelOpen ? Vector2.zero : view);
                };
            });

            ConfigEntry<bool> banner = Config.Bind(
                "Connexion",
                "BandeauAvertissement",
                false,
                "Affiche l'ancien bandeau rouge « mods différents de l'hôte » en haut de l'écran (sinon : seulement dans le journal). Les versions strictes, elles, expliquent déjà tout au joueur refusé.");
            Install("Contrôle des mods à la connexion", () =>
            {
                // The option is passed as a lambda, so each read sees the current setting.
                SessionCheck.Install(() => banner.Value);
            });

            ConfigEntry<bool> strict = Config.Bind(
                "Connexion",
                "VersionsStrictes",
                true,
                "Hôte : déconnecte un joueur dont les mods Lycans n'ont pas exactement les mêmes versions (il voit la liste des différences).");
            ConfigEntry<bool> noMods = Config.Bind(
                "Connexion",
                "RefuserSansMods",
                true,
                "Hôte : déconnecte un joueur qui n'a pas les mods (aucune liste reçue en 20 s).");
            Install("Versions des mods à la connexion", () =>
            {
                // Both options are passed as lambdas and read only when needed.
                VersionGate.Install(() => strict.Value, () => noMods.Value);
            });

            Logger.LogInfo(Name + " " + Version + " chargé.");
        }

        /// <summary>
        /// Installe une extension ; en cas d'échec, le jeu d'origine reste
        /// actif pour la méthode concernée.
        /// </summary>
        private void Install(string label, Action install)
        {
            // A failure is only logged, so the extensions after it are still installed.
            try
            {
                install();
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format(
                    "{0} : non installé, le jeu d'origine reste actif pour cette méthode. {1}",
                    label,
                    ex));
            }
        }
    }
}
