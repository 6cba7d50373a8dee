/*
 * Adds a Maire role on top of the game's roles. Awake binds the settings, registers the
 * translation and role display, then hooks round start, the vote tally and door interaction. On
 * the server at round start, AssignMaire promotes one random plain villager. Before each vote is
 * counted, every Maire's vote weight is set to the configured value. A Maire using a locked door
 * gets the normal interaction with the lock lifted for that one call. The Active setting gates all
 * three, since IsMaire and AssignMaire both read it.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Maire {
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin {
        public const string Guid = "lycans.maire";
        public const string Name = "Lycans Maire";
        public const string Version = "1.0.2";
        public const string Status = "stable";

        const int RoundStartPriority = 130;
        const int VotePriority = 10;

        static readonly Color RoleColor = new Color(0.85f, 0.70f, 0.20f);

        static ConfigEntry<bool> _enabled;
        static ConfigEntry<int> _voteWeight;

        void Awake() {
            Log.Use(Logger);
            // When DevMode.Guard returns false, Awake stops here and none of the settings, hooks
            // or registrations below exist.
            if (!DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut, comme dans l'ancien modpack.");
            // AcceptableValueRange keeps the weight within 1 to 5, the same bounds given to the
            // panel field below.
            _voteWeight = Config.Bind("Général", "PoidsDuVote", 2, new ConfigDescription("Nombre de voix du Maire au dépouillement.", new AcceptableValueRange<int>(1, 5)));
            Translations.Add("ROLE_MAIRE", "Maire", "Mayor", "Bürgermeister", "Alcalde", "Muhtar", "Sindaco");
            ModRegistry.Register(Guid, "role:Maire");
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("roles", "Un villageois devient le Maire : son vote compte double et il ouvre les portes verrouillées sans les casser.")
                .ForRole("Maire").Wiki(
                    "<b>Camp :</b> village · <b>Difficulté :</b> facile\n"
                    + "Au début de la partie, un villageois devient le <b>Maire</b>.\n"
                    + "• Son vote compte <b>double</b> au dépouillement (l'affichage des votes ne le montre pas).\n"
                    + "• Il peut <b>ouvrir et fermer les portes verrouillées</b> sans les casser, de jour comme de nuit.\n"
                    + "• Son rôle n'apparaît nulle part : à lui de décider s'il se révèle.")
                .AddInt("Voix du Maire", () => _voteWeight.Value, v => _voteWeight.Value = v, 1, 5);
            ModConfigPanel.EnsureInstalled();

            ExtendedRoles.RegisterDisplay(ExtendedRole.Maire, "ROLE_MAIRE", RoleColor);
            GameStateRules.OnRoundStartServer(RoundStartPriority, Name, AssignMaire);
            // Runs for every player, but only a Maire gets an explicit weight; everyone else keeps
            // the default of 1 from GetWeight. With the default setting of 2, the Maire's entry
            // reads 2.
            VoteRules.Before(VotePriority, Name, ctx => PlayerRegistry.ForEach(p => {
                if (IsMaire(p)) ctx.SetWeight(p, _voteWeight.Value);
            }));
            On.Door.Rpc_Interact += OnDoorInteract;

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        static bool IsMaire(PlayerController player)
            => _enabled.Value && player != null && ExtendedRoles.Get(player) == ExtendedRole.Maire;

        static void AssignMaire() {
            // Battle royale rounds get no Maire.
            if (!_enabled.Value || GameManager.Instance.BattleRoyale) return;
            var villagers = new List<PlayerController>();
            PlayerRegistry.ForEach(p => {
                // A player qualifies only if their base role is Villager and they have no extended
                // role yet, so villagers already given another extended role are skipped.
                if (p != null && p.Role == PlayerController.PlayerRole.Villager && ExtendedRoles.Get(p) == ExtendedRole.Villager)
                    villagers.Add(p);
            });
            if (villagers.Count == 0) {
                Log.Info("[Maire] Aucun villageois disponible pour devenir Maire.");
                return;
            }
            // The int overload of Range excludes its upper bound, so with 4 candidates the index
            // is 0 to 3.
            var maire = villagers[Random.Range(0, villagers.Count)];
            ExtendedRoles.Set(maire.Index, ExtendedRole.Maire);
            Log.Info("[Maire] Maire : " + maire.PlayerData.Username.ToString() + " (index " + maire.Index + ").");
        }

        static void OnDoorInteract(On.Door.orig_Rpc_Interact orig, Door self, PlayerRef playerRef) {
            var obj = self.Object;
            // The bypass applies only on the object's state authority, only to locked doors and
            // only for a Maire; every other case runs the original interaction unchanged.
            if (obj != null && obj.HasStateAuthority && self.IsLocked && IsMaire(PlayerRegistry.GetPlayer(playerRef))) {
                self.IsLocked = false; // déverrouille le temps de l'interaction
                try { orig(self, playerRef); }
                finally { self.IsLocked = true; }
                return;
            }
            orig(self, playerRef);
        }
    }

    public static class MyPluginInfo {
        public const string PLUGIN_GUID = "LycansMod.Maire";
        public const string PLUGIN_NAME = "LycansMod.Maire";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
