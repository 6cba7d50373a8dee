using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.LittleGirl
{
    /// <summary>
    /// Mod "Petite Fille" : un villageois devient la Petite Fille au début de la
    /// partie — elle reçoit l'Invisibilité à chaque tombée de la nuit (retirée au
    /// matin). Le rôle est un rôle étendu, et l'invisibilité se branche sur le front
    /// de nuit (<see cref="LightingRules"/>).
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.littlegirl";
        public const string Name = "Lycans Little Girl";
        public const string Version = "1.0.2";
        public const string Status = "stable";

        /// <summary>Priorité de l'attribution au démarrage de la manche.</summary>
        private const int RoundStartPriority = 150;

        /// <summary>Priorité de l'invisibilité au changement jour/nuit.</summary>
        private const int NightPriority = 10;

        /// <summary>
        /// Colour of the role name where the role is displayed.
        /// </summary>
        private static readonly Color RoleColor = new Color(0.95f, 0.55f, 0.75f);

        private static ConfigEntry<bool> _enabled;

        /// <summary>Vrai si le mod a déjà appliqué l'invisibilité nocturne cette nuit
        /// (évite d'accorder/retirer en boucle à chaque tick du cycle du jour).</summary>
        private static bool _invisibilityGiven;

        private void Awake()
        {
            Log.Use(Logger);
            // If the guard refuses, no config, hook or label is registered, and _enabled stays
            // null.
            if (!DevMode.Guard(this, Name, Status))
            {
                return;
            }

            _enabled = Config.Bind("Général", "Active", true,
                "Activé par défaut, comme dans l'ancien modpack.");

            Translations.Add("ROLE_LITTLE_GIRL", "Petite Fille", "Little Girl", "Kleines Mädchen",
                "Niña", "Küçük Kız", "Bambina");
            ModRegistry.Register(Guid, new[] { "role:LittleGirl" });

            // ----------------------------------------------------------- la fenêtre du mod
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("roles", "Un villageois devient la Petite Fille : invisible pendant la nuit.")
                .ForRole("LittleGirl")
                .Wiki(
                    "<b>Camp :</b> village · <b>Difficulté :</b> moyenne\n" +
                    "Au début de la partie, une villageoise devient la <b>Petite Fille</b>.\n" +
                    "• Elle reçoit l'effet <b>Invisibilité</b> à chaque tombée de la nuit ; il disparaît au matin.\n" +
                    "• Elle peut <b>se cacher dans les puits</b> (mod Cachettes).\n" +
                    "• Elle n'a aucun pouvoir offensif : le son et sa position peuvent toujours la trahir.");
            ModConfigPanel.EnsureInstalled();

            // Nom et couleur affichés du rôle étendu.
            ExtendedRoles.RegisterDisplay(ExtendedRole.LittleGirl, "ROLE_LITTLE_GIRL", RoleColor);

            // --- Attribution au démarrage de la partie ---
            GameStateRules.OnRoundStartServer(RoundStartPriority, Name, AssignLittleGirl);

            // --- Invisibilité : à chaque tombée de la nuit, retirée au matin ---
            LightingRules.OnNightChanged(NightPriority, Name, ctx =>
            {
                // Only the host changes effects; clients would otherwise toggle invisibility on
                // their own side.
                if (!ctx.IsServer)
                {
                    return;
                }
                if (ctx.IsNightTime)
                {
                    GiveInvisibility();
                }
                else
                {
                    RemoveInvisibility();
                }
            });

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        // ------------------------------------------------------------------ le rôle

        /// <summary>Vrai si le joueur a ce mod d'actif ET tient le rôle PetiteFille.</summary>
        private static bool IsLittleGirl(PlayerController player)
        {
            // Also gated by the host's setting: turning the mod off stops later nights from
            // granting invisibility.
            return _enabled.Value && player != null
                && ExtendedRoles.Get(player) == ExtendedRole.LittleGirl;
        }

        /// <summary>
        /// Runs on the server at round start with priority 150, relative to other round-start
        /// steps.
        /// </summary>
        private static void AssignLittleGirl()
        {
            // Reset du statut d'invisibilité (persiste entre parties).
            _invisibilityGiven = false;

            // The flag reset above runs even when disabled or in battle royale, so no stale state
            // carries over.
            if (!_enabled.Value || GameManager.Instance.BattleRoyale)
            {
                return;
            }

            // Seuls les VILLAGEOIS ordinaires (sans rôle étendu) peuvent devenir PetiteFille.
            var villagers = new System.Collections.Generic.List<PlayerController>();
            PlayerRegistry.ForEach(p =>
            {
                // Both checks are needed: the base role must be Villager and no other mod may have
                // given an extended role.
                if (p != null && p.Role == PlayerController.PlayerRole.Villager
                    && ExtendedRoles.Get(p) == ExtendedRole.Villager)
                {
                    villagers.Add(p);
                }
            });

            if (villagers.Count == 0)
            {
                Log.Info("[LittleGirl] Aucun villageois disponible pour devenir Petite Fille.");
                return;
            }

            // Unity's Random.Range with ints excludes the max, so the index is 0..Count-1.
            PlayerController chosen = villagers[Random.Range(0, villagers.Count)];
            // L'hôte écrit le rôle étendu, sans toucher à Role ni à l'apparence.
            ExtendedRoles.Set(chosen.Index, ExtendedRole.LittleGirl);

            Log.Info("[LittleGirl] Petite Fille : " + chosen.PlayerData.Username
                + " (index " + chosen.Index + ").");
        }

        // ------------------------------------------------------------------ l'invisibilité

        private static void GiveInvisibility()
        {
            // One grant per night even if the night hook fires repeatedly.
            if (!_enabled.Value || _invisibilityGiven)
            {
                return;
            }
            _invisibilityGiven = true;
            PlayerRegistry.ForEach(p =>
            {
                // Dead players are skipped; if the role holder is dead at nightfall, nothing is
                // granted.
                if (IsLittleGirl(p) && !p.IsDead)
                {
                    p.PlayerEffectManager.Invisible = true;
                    Log.Info("[LittleGirl] Invisible pour la nuit : joueur " + p.Index + ".");
                }
            });
        }

        private static void RemoveInvisibility()
        {
            // Removal only follows a night this mod granted, so it never clears invisibility given
            // by another source on a fresh day.
            if (!_invisibilityGiven)
            {
                return;
            }
            _invisibilityGiven = false;
            PlayerRegistry.ForEach(p =>
            {
                // No IsDead check here, so a holder who died during the night is still made
                // visible again.
                if (IsLittleGirl(p))
                {
                    p.PlayerEffectManager.Invisible = false;
                }
            });
        }
    }
}
