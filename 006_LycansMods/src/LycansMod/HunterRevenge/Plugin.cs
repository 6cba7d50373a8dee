using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using On;
using UnityEngine;

namespace LycansMod.HunterRevenge
{
    /// <summary>
    /// Hunter Revenge : à la mort du chasseur, un villageois sans rôle encore en vie reprend
    /// son arme, fusil vide — il doit trouver une balle pour la charger. La transmission est
    /// silencieuse (rien dans le chat, ni pour le mort, ni pour les autres), quelle que soit
    /// la cause de la mort.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.hunter-revenge";
        public const string Name = "Lycans Hunter Revenge";
        public const string Version = "1.0.2";
        public const string Status = "stable";

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<int> _reviveCount;

        /// <summary>Combien de fois encore un villageois peut remplacer un hunter mort.</summary>
        private int _remainingRevives;

        // Action diffusée aux clients : le nouveau chasseur met à jour son rôle et son action
        // à l'écran.
        private const string PromotedAction = "hunterrevenge.promoted";

        private void Awake()
        {
            Log.Use(Logger);

            if (!DevMode.Guard(this, Name, Status))
            {
                return;
            }

            _enabled = Config.Bind("Général", "Active", false,
                "Désactivé par défaut, comme dans l'ancien modpack.");

            _reviveCount = Config.Bind("Général", "NombreDeRevanches", 1,
                new ConfigDescription(
                    "Nombre de fois où un villageois peut remplacer le Hunter mort, par partie.",
                    new AcceptableValueRange<int>(0, 11)));

            // Revives restart from the setting at each Pregame state; this covers the first match.
            _remainingRevives = _reviveCount.Value;

            ModRegistry.Register(Guid, new[] { "hunter:revenge" });
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, (v) => _enabled.Value = v)
                .Chapter("roles", "À la mort du chasseur, un villageois sans rôle encore en vie reprend son arme.")
                .Wiki(
                    "<b>Camp :</b> village · <b>Difficulté :</b> difficile\n" +
                    "Quand le <b>chasseur meurt</b>, un villageois <b>sans rôle et encore en vie</b> " +
                    "est tiré au sort et devient le nouveau chasseur, <b>fusil vide</b> : il doit " +
                    "trouver une balle pour le charger.\n" +
                    "• La transmission est silencieuse, quelle que soit la cause de la mort.\n" +
                    "• Le nombre de transmissions par partie est réglable.\n" +
                    "• S'il n'y a plus de villageois sans rôle en vie, l'arme disparaît.")
                .AddInt("Nombre de revanches", () => _reviveCount.Value,
                    (v) => { _reviveCount.Value = v; _remainingRevives = v; }, 0, 11);
            ModConfigPanel.EnsureInstalled();

            On.PlayerController.Rpc_Kill += OnKill;

            ActionRequests.Register(PromotedAction,
                (PlayerController player, int _, Vector3 __) =>
                {
                    // Broadcast reaches every client; only the promoted player's own client
                    // updates its UI.
                    if (player == null || player != PlayerController.Local ||
                        GameManager.Instance?.gameUI == null)
                    {
                        return;
                    }
                    GameManager.Instance.gameUI.UpdateRole(player.Role);
                    GameManager.Instance.gameUI.UpdateAction(
                        "UI_ACTION_GUN_ON",
                        Managers.InputActionName.AIM);
                });

            // Remise à la valeur du réglage à chaque nouvelle partie (état Pregame).
            On.GameState.Server_SetState += OnServerSetState;

            Logger.LogInfo(Name + " " + Version + " chargé.");
        }

        private void OnServerSetState(On.GameState.orig_Server_SetState orig, GameState self, GameState.EGameState state)
        {
            // The game's state change runs first, and only entering Pregame refills the count.
            orig(self, state);
            if (state == GameState.EGameState.Pregame)
            {
                _remainingRevives = _reviveCount.Value;
                Log.Info("[HunterRevenge] Revanches réinitialisées : " + _remainingRevives);
            }
        }

        private void OnKill(On.PlayerController.orig_Rpc_Kill orig,
                            PlayerController self, Fusion.PlayerRef killer)
        {
            // The role is read before orig, since the kill can change it.
            bool wasHunter = self != null && self.Role == PlayerController.PlayerRole.Hunter;
            orig(self, killer);
            if (wasHunter)
            {
                TryHandleHunterDeath(self);
            }
        }

        private void TryHandleHunterDeath(PlayerController deadHunter)
        {
            if (!_enabled.Value || deadHunter == null)
            {
                return;
            }

            GameManager gm = GameManager.Instance;
            // Only the server promotes; clients run the same hook but stop here, so the count is
            // spent once.
            if (gm == null || gm.Runner == null || !gm.Runner.IsServer)
            {
                return;
            }

            // With a setting of 0 no takeover ever happens.
            if (_remainingRevives <= 0)
            {
                Log.Info("[HunterRevenge] Plus de revanche disponible.");
                return;
            }

            // Candidats : villageois, encore en vie, sans rôle spécial.
            var candidates = new List<int>();
            foreach (PlayerController p in PlayerRegistry.Where(
                p => p != null && !p.IsDead))
            {
                int i = p.Index;
                // Both the base role and the extended role must say villager, so a player with an
                // extended role on a Villager base is skipped.
                if (p.Role != PlayerController.PlayerRole.Villager)
                {
                    continue;
                }
                ExtendedRole extended = ExtendedRoles.Get(i);
                if (extended != ExtendedRole.None && extended != ExtendedRole.Villager)
                {
                    continue;
                }
                candidates.Add(i);
            }
            if (candidates.Count == 0)
            {
                Log.Info("[HunterRevenge] Aucun villageois disponible pour remplacer le Hunter.");
                return;
            }

            // Random.Range with ints excludes the upper bound, so every candidate index is
            // reachable and none overflows.
            int selectedIndex = candidates[Random.Range(0, candidates.Count)];
            // Spent only once a candidate exists; with no candidate the count is kept.
            _remainingRevives--;

            PlayerController selected = PlayerLookup.ByIndex(selectedIndex);
            selected.Role = PlayerController.PlayerRole.Hunter;
            // IsGunLoaded is set to false explicitly so the promoted player never inherits a
            // loaded gun.
            selected.IsGunLoaded = false;          // fusil vide — il doit trouver une balle
            ExtendedRoles.Set(selectedIndex, ExtendedRole.Hunter);
            // Diffusé : le client qui incarne le nouveau hunter doit voir le rôle et l'arme.
            ActionRequests.Broadcast(PromotedAction, selected, 0, default(Vector3));

            Log.Info("[HunterRevenge] Rôle Hunter transféré au joueur index "
                     + selectedIndex + ", revanches restantes=" + _remainingRevives);
            // Silencieux : rien dans le chat, ni pour le mort, ni pour les autres, quelle
            // que soit la cause de la mort.
        }
    }

    /// <summary>Informations statiques du mod.</summary>
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.HunterRevenge";
        public const string PLUGIN_NAME = "LycansMod.HunterRevenge";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
