/*
 * Keeps an extended primary role and a secondary role for each of twelve player slots, stored in
 * networked components on ModNetworkHub's carrier. Awake registers the info pages, config entries,
 * the twelve component types and two round-start steps. It also hands the slot getters and setters
 * to ExtendedRoles, so other code reads and writes roles through them. At round start on the
 * server, ResetToNativeRoles copies the game's roles in and clears secondaries, and
 * AssignSecondaries draws secondaries per camp. Writes happen only on the server. Reads fall back
 * to a default when the slot component is missing.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using LycansMods.Shared;

namespace LycansMod.Roles
{
    [BepInPlugin("lycans.roles", "Lycans Roles", "1.0.4")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.roles";
        public const string Name = "Lycans Roles";
        public const string Version = "1.0.4";
        public const string Status = "stable";

        /// <summary>
        /// Must equal the number of PlayerRoleState subclasses registered in Awake and switched on
        /// in GetSlot. Players whose Index falls outside 0 to 11 get no extended role.
        /// </summary>
        public const int SlotCount = 12;
        /// <summary>
        /// The reset sets every secondary to Villager, and AssignSecondaries only picks players
        /// whose secondary is still Villager. These priorities must therefore keep the reset ahead
        /// of the assignment.
        /// </summary>
        const int RoundStartPriority = 10, SecondaryPriority = 250;
        const string SecondaryName = "Lycans Rôles secondaires";
        static ConfigEntry<bool> _secondaryEnabled;
        /// <summary>
        /// Caps are read in camp order: 0 village, 1 wolves, 2 all. The menu bounds them, but
        /// AssignSecondaries uses the stored value as is, and zero or less assigns nothing for that
        /// camp.
        /// </summary>
        static ConfigEntry<int> _villageCount, _wolvesCount, _allCount;

        void Awake()
        {
            Log.Use(Logger);
            // A false guard ends Awake here, so nothing below gets registered.
            if (!DevMode.Guard(this, Name, Status)) return;
            RegisterNativeRolePages();

            _secondaryEnabled = Config.Bind("Rôles secondaires", "Actifs", true, "Distribuer des rôles secondaires en début de partie.");
            _villageCount = Config.Bind("Rôles secondaires", "NombreVillage", 1, "Rôles secondaires du village (Charpentier...) par partie.");
            _wolvesCount = Config.Bind("Rôles secondaires", "NombreLoups", 1, "Rôles secondaires des loups (Saboteur...) par partie.");
            _allCount = Config.Bind("Rôles secondaires", "NombreTous", 1, "Rôles secondaires pour tous les camps (Juge...) par partie.");
            // The menu getters and setters go straight to the config entries, so AssignSecondaries
            // sees a change the next time it runs.
            ModConfigRegistry.RegisterMod(SecondaryName, () => _secondaryEnabled.Value, v => _secondaryEnabled.Value = v).Chapter("roles", "En plus de son rôle, un joueur peut recevoir un rôle secondaire.").Wiki("<b>Rôles secondaires</b>\nEn plus de son rôle principal, un joueur peut recevoir un <b>rôle secondaire</b> (il cumule les deux, ex. « Alpha · Saboteur »).\n• <b>Village</b> : pour un joueur du village (Charpentier…).\n• <b>Loups</b> : pour un loup (Saboteur…).\n• <b>Tous</b> : pour n'importe quel joueur (Juge…).\nChaque rôle secondaire activé est tiré au sort, sans doublon, dans la limite du nombre réglé par camp.")
                .AddInt("Secondaires village", () => _villageCount.Value, v => _villageCount.Value = v, 0, 6, "Rôles secondaires du village par partie.")
                .AddInt("Secondaires loups", () => _wolvesCount.Value, v => _wolvesCount.Value = v, 0, 4, "Rôles secondaires des loups par partie.")
                .AddInt("Secondaires pour tous", () => _allCount.Value, v => _allCount.Value = v, 0, 4, "Rôles secondaires ouverts à tous les camps par partie.");

            // GetSlot finds these by concrete type on the carrier, so this list, SlotCount and
            // GetSlot's switch must stay aligned.
            ModNetworkHub.Register<PlayerRoleState0>();
            ModNetworkHub.Register<PlayerRoleState1>();
            ModNetworkHub.Register<PlayerRoleState2>();
            ModNetworkHub.Register<PlayerRoleState3>();
            ModNetworkHub.Register<PlayerRoleState4>();
            ModNetworkHub.Register<PlayerRoleState5>();
            ModNetworkHub.Register<PlayerRoleState6>();
            ModNetworkHub.Register<PlayerRoleState7>();
            ModNetworkHub.Register<PlayerRoleState8>();
            ModNetworkHub.Register<PlayerRoleState9>();
            ModNetworkHub.Register<PlayerRoleState10>();
            ModNetworkHub.Register<PlayerRoleState11>();

            ExtendedRoles.PublishImplementation(Get, Set, SlotCount);
            ExtendedRoles.PublishSecondary(i => (int)GetSecondary(i), (i, role) => SetSecondary(i, (ExtendedRole)role));

            GameStateRules.OnRoundStartServer(SecondaryPriority, SecondaryName, AssignSecondaries);
            GameStateRules.OnRoundStartServer(RoundStartPriority, Name, ResetToNativeRoles);
            RoleDisplay.Install();

            Logger.LogInfo($"{Name} {Version} chargé ({SlotCount} créneaux).");
        }

        /// <summary>
        /// Sets all twelve slots to Villager for both roles, then overwrites the primary role of
        /// each player with a valid Index from its native role. Secondaries stay Villager, the
        /// empty state AssignSecondaries looks for. Off the server, or before the carrier exists,
        /// every Set call logs a warning and changes nothing.
        /// </summary>
        static void ResetToNativeRoles()
        {
            for (var i = 0; i < SlotCount; i++)
            {
                Set(i, ExtendedRole.Villager);
                SetSecondary(i, ExtendedRole.Villager);
            }
            PlayerRegistry.ForEach(delegate(PlayerController p)
            {
                if (p != null && p.Index >= 0 && p.Index < SlotCount) Set(p.Index, FromNative(p.Role));
            });
            Log.Info("[Roles] Début de manche : rôles étendus remis aux rôles natifs.");
        }

        /// <summary>
        /// Wolf, Hunter and Alchemist have direct counterparts; every other native role becomes
        /// Villager.
        /// </summary>
        static ExtendedRole FromNative(PlayerController.PlayerRole role)
        {
            switch (role)
            {
                case PlayerController.PlayerRole.Wolf: return ExtendedRole.Wolf;
                case PlayerController.PlayerRole.Hunter: return ExtendedRole.Hunter;
                case PlayerController.PlayerRole.Alchemist: return ExtendedRole.Alchemist;
                default: return ExtendedRole.Villager;
            }
        }

        /// <summary>
        /// For each camp, this shuffles the enabled secondary roles and gives the first
        /// counts[camp] of them to random eligible players. Eligibility is rebuilt for each role
        /// because the previous pick moved someone off Villager, so nobody gets two. For example, a
        /// wolves cap of 1 with enabled wolf roles shuffled to [A, B] gives A to one random
        /// wolf-team player and leaves B unused.
        /// </summary>
        static void AssignSecondaries()
        {
            if (!_secondaryEnabled.Value || GameManager.Instance.BattleRoyale) return;
            int[] counts = { _villageCount.Value, _wolvesCount.Value, _allCount.Value };
            for (var camp = 0; camp < 3; camp++)
            {
                var candidates = new List<int>();
                // Each definition maps a role id to an array with the camp as a boxed int at index
                // 0 and an enabled Func<bool> at index 1.
                foreach (var kv in ExtendedRoles.SecondaryDefinitions())
                {
                    if ((int)kv.Value[0] != camp) continue;
                    if (!((System.Func<bool>)kv.Value[1])()) continue;
                    candidates.Add(kv.Key);
                }
                Shuffle(candidates);
                for (var i = 0; i < candidates.Count && i < counts[camp]; i++)
                {
                    var eligible = new List<PlayerController>();
                    PlayerRegistry.ForEach(delegate(PlayerController p)
                    {
                        if (p == null || p.Index < 0 || p.Index >= SlotCount || GetSecondary(p.Index) != ExtendedRole.Villager) return;
                        var wolf = ExtendedRoles.IsWolfTeam(p);
                        if (camp == 2 || (camp == 0 && !wolf) || (camp == 1 && wolf)) eligible.Add(p);
                    });
                    // An empty eligible list ends only this camp; the next camp still runs.
                    if (eligible.Count == 0) break;
                    var player = eligible[UnityEngine.Random.Range(0, eligible.Count)];
                    SetSecondary(player.Index, (ExtendedRole)candidates[i]);
                    Log.Info("[Roles] Rôle secondaire " + ((ExtendedRole)candidates[i]) + " : " + player.PlayerData.Username + ".");
                }
            }
        }

        /// <summary>
        /// This is an in-place Fisher–Yates shuffle. Range's upper bound is exclusive, so i + 1
        /// lets element i stay put. For three items, i = 2 picks j from 0 to 2, then i = 1 picks j
        /// from 0 to 1. Lists of zero or one element are left unchanged.
        /// </summary>
        static void Shuffle(List<int> list)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                var j = UnityEngine.Random.Range(0, i + 1);
                var t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }

        /// <summary>
        /// A missing slot reads as Villager, the same value that means no secondary.
        /// </summary>
        static ExtendedRole GetSecondary(int index)
        {
            var slot = GetSlot(index);
            return slot != null ? slot.Secondary : ExtendedRole.Villager;
        }

        /// <summary>
        /// Unlike Set, this ignores client calls and missing slots without logging.
        /// </summary>
        static void SetSecondary(int index, ExtendedRole role)
        {
            if (GameManager.Instance?.Runner?.IsServer != true) return;
            var slot = GetSlot(index);
            if (slot != null) slot.Secondary = role;
        }

        /// <summary>
        /// Returns None rather than Villager, so callers can tell an absent slot from a plain
        /// villager.
        /// </summary>
        static ExtendedRole Get(int index)
        {
            var slot = GetSlot(index);
            return slot != null ? slot.Role : ExtendedRole.None;
        }

        static void Set(int index, ExtendedRole role)
        {
            if (GameManager.Instance?.Runner?.IsServer != true)
            {
                Log.Warning("[Roles] Set(" + index + ", " + role + ") ignoré : appelé hors hôte.");
                return;
            }
            var slot = GetSlot(index);
            if (slot == null)
            {
                Log.Warning("[Roles] Set(" + index + ", " + role + ") ignoré : créneau introuvable (carrier pas encore spawn ?).");
                return;
            }
            slot.Role = role;
        }

        /// <summary>
        /// Returns null before the carrier exists or for an index outside 0 to 11.
        /// </summary>
        static PlayerRoleState GetSlot(int index)
        {
            var carrier = ModNetworkHub.Carrier;
            if (carrier == null) return null;
            switch (index)
            {
                case 0: return carrier.GetComponent<PlayerRoleState0>();
                case 1: return carrier.GetComponent<PlayerRoleState1>();
                case 2: return carrier.GetComponent<PlayerRoleState2>();
                case 3: return carrier.GetComponent<PlayerRoleState3>();
                case 4: return carrier.GetComponent<PlayerRoleState4>();
                case 5: return carrier.GetComponent<PlayerRoleState5>();
                case 6: return carrier.GetComponent<PlayerRoleState6>();
                case 7: return carrier.GetComponent<PlayerRoleState7>();
                case 8: return carrier.GetComponent<PlayerRoleState8>();
                case 9: return carrier.GetComponent<PlayerRoleState9>();
                case 10: return carrier.GetComponent<PlayerRoleState10>();
                case 11: return carrier.GetComponent<PlayerRoleState11>();
                default: return null;
            }
        }

        static void RegisterNativeRolePages()
        {
            NativeRole("Lycans Villageois", "Villager", "Le rôle de base du village.", "<b>Camp :</b> village\nTu n'as pas de pouvoir particulier : ta force, c'est la récolte et la parole.\n• Ramasse les butins pour remplir l'objectif du village, et mange pour garder ton endurance.\n• Observe, écoute, et vote au meeting pour éliminer les loups.\n• Le village gagne quand tous les loups sont morts ou quand l'objectif de récolte est atteint (voir aussi le mod Victoire).");
            NativeRole("Lycans Loup", "Wolf", "Le prédateur du village.", "<b>Camp :</b> lycans\nLa nuit, transforme-toi pour chasser les villageois.\n• Sous forme de loup tu es rapide et tu peux tuer ; la transformation et les kills laissent des traces.\n• Le jour, fonds-toi parmi les villageois et oriente les votes.\n• Les loups gagnent quand il ne reste plus de villageois, ou quand ils sont aussi nombreux qu'eux au meeting.");
            NativeRole("Lycans Chasseur", "Hunter", "Le tireur du village.", "<b>Camp :</b> village\nTu as un fusil : vise et tire pour éliminer un suspect.\n• Une balle par chargement : ramasse des balles pour recharger.\n• Un tir s'entend de loin, et abattre un innocent aide les loups.\n• Avec la Revanche du chasseur, ton rôle passe à un villageois à ta mort (fusil vide).");
            NativeRole("Lycans Alchimiste", "Alchemist", "Le savant du village.", "<b>Camp :</b> village\nTu connais les effets des potions de la partie.\n• Tu reçois une potion positive au début de la partie et à chaque meeting, si tu as les mains vides.\n• Partage tes potions, ou ton savoir, au bon moment.");
        }

        /// <summary>
        /// Chains the page settings onto the RegisterInfo entry: the roles chapter, the native
        /// group, the role key and the wiki text.
        /// </summary>
        static void NativeRole(string name, string roleKey, string description, string wiki)
        {
            ModConfigRegistry.RegisterInfo(name)
                .Chapter("roles", description)
                .InGroup("native")
                .ForRole(roleKey)
                .Wiki(wiki);
        }
    }
}
