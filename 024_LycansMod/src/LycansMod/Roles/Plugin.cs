/*
 * Keeps an extended primary role and a secondary role for each of twelve player slots, stored in
 * networked components on one shared carrier object, and publishes get/set access to them for
 * other mods. Awake binds config, registers menu and role pages and the slot components, then
 * hooks three server round-start steps. ResetToNativeRoles trims native roles to the configured
 * counts and copies them into the slots. ValidatePrimaryRoles corrects extended roles that
 * disagree with the native wolf role. AssignSecondaries hands out secondaries by camp. Entering
 * the end state clears every slot on the server.
 */
using System.Collections.Generic;
using Fusion;
using static GameState;
using LycansMods.Shared;
using UnityEngine;


namespace LycansMod.Roles
{
    [BepInEx.BepInPlugin(Guid, Name, Version)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "lycans.roles";
        public const string Name = "Lycans Roles";
        public const string Version = "1.0.8";
        public const string Status = "stable";
        /// <summary>
        /// Number of player slots, matching the twelve PlayerRoleState subclasses. Players whose
        /// Index falls outside 0..11 are skipped by every step below.
        /// </summary>
        public const int SlotCount = 12;
        /// <summary>
        /// The reset step must run before the other two round-start steps. Validation reads the
        /// extended roles that reset writes, and reset sets every secondary back to Villager, which
        /// would wipe any secondaries handed out before it.
        /// </summary>
        private const int RoundStartPriority = 10;
        private const int PrimaryValidationPriority = 240;
        private const int SecondaryPriority = 250;
        private const string SecondaryName = "Lycans Rôles secondaires";
        /// <summary>
        /// AssignSecondaries reads these entries' current values at each round start, so a change
        /// made in the menu applies from the next round.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _secondaryEnabled;
        private static BepInEx.Configuration.ConfigEntry<int> _villageCount;
        private static BepInEx.Configuration.ConfigEntry<int> _wolvesCount;
        private static BepInEx.Configuration.ConfigEntry<int> _allCount;

        private void Awake()
        {
            Log.Use(Logger);
            // If the guard refuses, Awake returns before anything is bound or registered, and the
            // static config entries stay null.
            if (!DevMode.Guard(this, Name, Status)) return;

            RegisterNativeRolePages();

            // Bind takes a section, key, default and description, and returns the value already in
            // the config file if there is one. No acceptable range is given here, so a hand-edited
            // file can hold any int.
            _secondaryEnabled = Config.Bind("Rôles secondaires", "Actifs", true, "Distribuer des rôles secondaires en début de partie.");
            _villageCount = Config.Bind("Rôles secondaires", "NombreVillage", 1, "Rôles secondaires du village (Charpentier...) par partie.");
            _wolvesCount = Config.Bind("Rôles secondaires", "NombreLoups", 1, "Rôles secondaires des loups (Saboteur...) par partie.");
            _allCount = Config.Bind("Rôles secondaires", "NombreTous", 1, "Rôles secondaires pour tous les camps (Juge...) par partie.");
            // The registry entry reads and writes the same config entries through lambdas, which
            // keeps the menu and the file in step. The 0–6 and 0–4 bounds are passed only to these
            // menu sliders.
            ModConfigRegistry.RegisterMod(SecondaryName, () => _secondaryEnabled.Value, v => _secondaryEnabled.Value = v)
                .Chapter(
                    "roles",
                    "En plus de son rôle, un joueur peut recevoir un rôle secondaire."
                )
                .Wiki(
                    "<b>Rôles secondaires</b>\n" +
                    "En plus de son rôle principal, un joueur peut recevoir un <b>rôle secondaire</b> (il cumule les deux, ex. « Alpha · Saboteur »).\n" +
                    "• <b>Village</b> : pour un joueur du village (Charpentier…).\n" +
                    "• <b>Loups</b> : pour un loup (Saboteur…).\n" +
                    "• <b>Tous</b> : pour n'importe quel joueur (Juge…).\n" +
                    "Chaque rôle secondaire activé est tiré au sort, sans doublon, dans la limite du nombre réglé par camp."
                )
                .AddInt("Secondaires village", () => _villageCount.Value, v => _villageCount.Value = v, 0, 6, "Rôles secondaires du village par partie.")
                .AddInt("Secondaires loups", () => _wolvesCount.Value, v => _wolvesCount.Value = v, 0, 4, "Rôles secondaires des loups par partie.")
                .AddInt("Secondaires pour tous", () => _allCount.Value, v => _allCount.Value = v, 0, 4, "Rôles secondaires ouverts à tous les camps par partie.");

            // Déclaration des 12 PlayerRoleState auprès du réseau.
            ModNetworkHub.Register<PlayerRoleState0>();
            // Each slot needs its own component type because GetSlot finds a slot with
            // GetComponent by type on the single carrier. With one repeated type, the lookup would
            // return only the first instance.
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
            // Other mods reach the slots through ExtendedRoles. Reads return None or Villager for
            // a missing slot, and writes are dropped unless this peer is the server.
            ExtendedRoles.PublishImplementation(
                i => Get(i),
                (i, r) => Set(i, r),
                SlotCount);
            // The secondary crosses this boundary as an int and is cast to and from ExtendedRole
            // here.
            ExtendedRoles.PublishSecondary(
                i => (int)GetSecondary(i),
                (i, role) => SetSecondary(i, (ExtendedRole)role));
            GameStateRules.OnRoundStartServer(SecondaryPriority, SecondaryName, AssignSecondaries);
            GameStateRules.OnRoundStartServer(RoundStartPriority, Name, ResetToNativeRoles);
            GameStateRules.OnRoundStartServer(PrimaryValidationPriority, Name + " (validation)", ValidatePrimaryRoles);
            // The IsServer check stops each client from calling Set twelve times, which would only
            // log a warning per slot because Set ignores calls off the host.
            GameStateRules.AfterEnter(EGameState.End, 1000, Name + " (nettoyage)",
                ctx => { if (ctx.IsServer) ClearRoundRoles(); });
            RoleDisplay.Install();
            Logger.LogInfo($"{Name} {Version} chargé ({SlotCount} créneaux).");
        }

        private static void ResetToNativeRoles()
        {
            // Trimming runs first because it changes native roles, and the loop below copies
            // native roles into the slots. In the other order, the slots would keep the demoted
            // players' old roles.
            EnforceLimits();
            // Every slot is reset, empty ones included, so a slot without a player this round
            // holds Villager instead of the None left by the end-of-round clear.
            for (var i = 0; i < SlotCount; i++)
            {
                Set(i, ExtendedRole.Villager);
                SetSecondary(i, ExtendedRole.Villager);
            }
            PlayerRegistry.ForEach(player =>
            {
                // FromNative collapses any native role other than Wolf, Hunter and Alchemist to
                // Villager.
                if (player != null && player.Index >= 0 && player.Index < SlotCount)
                    Set(player.Index, FromNative(player.Role));
            });
            Log.Info("[Roles] Début de manche : rôles étendus remis aux rôles natifs.");
        }

        /// <summary>En fin de manche, vide le rôle étendu et le rôle secondaire de chaque créneau.</summary>
        private static void ClearRoundRoles()
        {
            for (var i = 0; i < SlotCount; i++)
            {
                // Between rounds a slot's primary reads None, the same value Get returns for a
                // missing slot. The secondary keeps Villager as its empty value throughout.
                Set(i, ExtendedRole.None);
                SetSecondary(i, ExtendedRole.Villager);
            }
            Log.Info("[Roles] Fin de manche : rôles étendus et secondaires nettoyés.");
        }

        /// <summary>Ramène le nombre de loups, chasseurs et alchimistes aux limites réglées ; les rôles en trop repassent villageois.</summary>
        private static void EnforceLimits()
        {
            var gm = GameManager.Instance;
            // Nothing is trimmed in battle royale mode or before the game manager exists.
            if (gm == null || gm.BattleRoyale) return;
            Trim(PlayerController.PlayerRole.Wolf, gm.WolvesCount);
            Trim(PlayerController.PlayerRole.Hunter, gm.HuntersCount);
            Trim(PlayerController.PlayerRole.Alchemist, gm.AlchemistsCount);
        }

        /// <summary>
        /// Example: with three wolves and max 2, one of the three, chosen uniformly, becomes
        /// Villager and the other two keep Wolf. At or below max, nothing changes and nothing is
        /// logged.
        /// </summary>
        private static void Trim(PlayerController.PlayerRole role, int max)
        {
            var holders = new List<PlayerController>();
            PlayerRegistry.ForEach(p => { if (p != null && p.Role == role) holders.Add(p); });
            if (holders.Count <= max) return;
            Log.Warning($"[Roles] {holders.Count} {role} pour {max} réglé(s) : " +
                string.Join(", ", holders.ConvertAll(p => p.PlayerData.Username.ToString())) +
                ". Les rôles en trop repassent villageois.");
            while (holders.Count > max)
            {
                // Unity's integer Random.Range excludes its upper bound, so pick is always a valid
                // index. Removing the picked player keeps them from being demoted twice.
                var pick = Random.Range(0, holders.Count);
                holders[pick].Role = PlayerController.PlayerRole.Villager;
                Log.Warning($"[Roles] {holders[pick].PlayerData.Username} : {role} en trop → villageois.");
                holders.RemoveAt(pick);
            }
        }

        private static void ValidatePrimaryRoles()
        {
            if (GameManager.Instance == null || GameManager.Instance.BattleRoyale) return;
            var seenAlpha = false;
            var seenBigWolf = false;
            PlayerRegistry.ForEach(player =>
            {
                // Players outside the slot range have no PlayerRoleState and are skipped.
                if (player == null || player.Index < 0 || player.Index >= SlotCount) return;
                var role = Get(player.Index);
                var nativeWolf = player.Role == PlayerController.PlayerRole.Wolf;
                // First correction: a wolf-family extended role (Wolf, Alpha, BigWolf or Snake) on
                // a player who is not natively a wolf is replaced by the role derived from their
                // native one.
                if (!nativeWolf && (role == ExtendedRole.Wolf || role == ExtendedRole.Alpha ||
                    role == ExtendedRole.BigWolf || role == ExtendedRole.Snake))
                {
                    Set(player.Index, FromNative(player.Role));
                    Log.Warning($"[Roles] Correction : {player.PlayerData.Username} n'est pas loup natif, rôle étendu {role} remplacé par {FromNative(player.Role)}.");
                    // The local is updated so the Alpha and BigWolf checks below see the corrected
                    // role, not the one just overwritten.
                    role = FromNative(player.Role);
                }
                // Second correction: a native wolf whose extended role lies outside the wolf
                // family becomes plain Wolf.
                if (nativeWolf && role != ExtendedRole.Alpha && role != ExtendedRole.BigWolf && role != ExtendedRole.Snake && role != ExtendedRole.Wolf)
                {
                    Set(player.Index, ExtendedRole.Wolf);
                    Log.Warning($"[Roles] Correction : {player.PlayerData.Username} est loup natif, rôle étendu {role} remplacé par Wolf.");
                    role = ExtendedRole.Wolf;
                }
                // Only one Alpha and one BigWolf are kept. Whichever player PlayerRegistry.ForEach
                // visits first keeps the role, and later holders drop to Wolf.
                if (role == ExtendedRole.Alpha)
                {
                    if (seenAlpha)
                    {
                        Set(player.Index, ExtendedRole.Wolf);
                        Log.Warning($"[Roles] Double Alpha détecté sur {player.PlayerData.Username} : retour à Wolf.");
                    }
                    else seenAlpha = true;
                }
                else if (role == ExtendedRole.BigWolf)
                {
                    if (seenBigWolf)
                    {
                        Set(player.Index, ExtendedRole.Wolf);
                        Log.Warning($"[Roles] Double Grand Loup détecté sur {player.PlayerData.Username} : retour à Wolf.");
                    }
                    else seenBigWolf = true;
                }
            });
        }

        /// <summary>
        /// Maps a native role to its extended counterpart. Every other native role, Villager
        /// included, maps to Villager.
        /// </summary>
        private static ExtendedRole FromNative(PlayerController.PlayerRole role)
        {
            switch (role)
            {
                case PlayerController.PlayerRole.Wolf: return ExtendedRole.Wolf;
                case PlayerController.PlayerRole.Hunter: return ExtendedRole.Hunter;
                case PlayerController.PlayerRole.Alchemist: return ExtendedRole.Alchemist;
                default: return ExtendedRole.Villager;
            }
        }

        private static void AssignSecondaries()
        {
            // Nothing is handed out when secondaries are disabled in config or the game is in
            // battle royale mode.
            if (!_secondaryEnabled.Value || GameManager.Instance.BattleRoyale) return;

            // 0 = village, 1 = loups, 2 = tous
            var counts = new[] { _villageCount.Value, _wolvesCount.Value, _allCount.Value };
            // Camps are filled in the order village, wolves, all. A player who already has a
            // secondary is never eligible again, so the all-camps roles go only to players still
            // without one after the first two passes.
            for (var camp = 0; camp < 3; camp++)
            {
                // roles candidats de ce camp, activés, dans un ordre aléatoire
                var roles = new List<int>();
                foreach (var entry in ExtendedRoles.SecondaryDefinitions())
                {
                    // Each definition's value is read as an object array: index 0 holds the camp
                    // number and index 1 a predicate telling whether that role is currently
                    // enabled. The key is the role's numeric value.
                    var entryCamp = (int)entry.Value[0];
                    var available = (System.Func<bool>)entry.Value[1];
                    if (entryCamp == camp && available())
                        roles.Add(entry.Key);
                }
                // Shuffling and then taking the first counts[camp] entries picks that many
                // distinct roles at random. Example: four enabled village roles with a count of 1
                // yield one of them, each with a one-in-four chance.
                Shuffle(roles);

                // The loop stops at whichever is smaller, the number of enabled roles or the
                // configured count, so a count of 0 assigns nothing for that camp.
                for (var i = 0; i < roles.Count && i < counts[camp]; i++)
                {
                    var eligible = new List<PlayerController>();
                    PlayerRegistry.ForEach(player =>
                    {
                        if (player == null || player.Index < 0 || player.Index >= SlotCount) return;
                        if (GetSecondary(player.Index) != ExtendedRole.Villager) return; // déjà un rôle secondaire
                        // Camp membership here comes from IsWolfTeam, not from the native role.
                        var wolf = ExtendedRoles.IsWolfTeam(player);
                        if (camp == 2 || (camp == 0 && !wolf) || (camp == 1 && wolf))
                            eligible.Add(player);
                    });
                    // Eligibility does not depend on which role is being placed, so once no player
                    // qualifies, no later role in this camp could be placed either.
                    if (eligible.Count == 0) break;

                    var pick = eligible[Random.Range(0, eligible.Count)];
                    SetSecondary(pick.Index, (ExtendedRole)roles[i]);
                    Log.Info($"[Roles] Rôle secondaire {(ExtendedRole)roles[i]} : {pick.PlayerData.Username}.");
                }
            }
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle. j is drawn from 0..i inclusive, given the exclusive upper
        /// bound, so every ordering is equally likely. Lists of zero or one element are left
        /// unchanged.
        /// </summary>
        private static void Shuffle(List<int> list)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                var j = Random.Range(0, i + 1);
                var tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }

        /// <summary>
        /// A missing carrier or slot reads as Villager, the same value used for "no secondary".
        /// </summary>
        private static ExtendedRole GetSecondary(int index)
        {
            var state = GetSlot(index);
            return state != null ? state.Secondary : ExtendedRole.Villager;
        }

        private static void SetSecondary(int index, ExtendedRole role)
        {
            // Off the server the write is dropped silently, unlike Set, which logs a warning.
            if (!(GameManager.Instance?.Runner?.IsServer ?? false)) return;
            var state = GetSlot(index);
            if (state == null) return;
            // Villager skips the uniqueness sweep because it is the empty value that many slots
            // share.
            if (role != ExtendedRole.Villager)
            {
                // un rôle secondaire n'appartient qu'à un seul joueur
                for (var i = 0; i < SlotCount; i++)
                {
                    // Example: if slot 3 holds a role and SetSecondary(5, that role) is called,
                    // slot 3 reverts to Villager before slot 5 takes the role.
                    if (i == index) continue;
                    var other = GetSlot(i);
                    if (other != null && other.Secondary == role) other.Secondary = ExtendedRole.Villager;
                }
            }
            state.Secondary = role;
        }

        private static ExtendedRole Get(int index)
        {
            var state = GetSlot(index);
            // Returns None when the carrier or the slot component does not exist.
            return state != null ? state.Role : ExtendedRole.None;
        }

        private static void Set(int index, ExtendedRole role)
        {
            if (!(GameManager.Instance?.Runner?.IsServer ?? false))
            {
                Log.Warning($"[Roles] Set({index}, {role}) ignoré : appelé hors hôte.");
                return;
            }
            var state = GetSlot(index);
            if (state == null)
            {
                Log.Warning($"[Roles] Set({index}, {role}) ignoré : créneau introuvable (carrier pas encore spawn ?).");
                return;
            }
            state.Role = role;
        }

        private static PlayerRoleState GetSlot(int index)
        {
            // All twelve slot components live on the one carrier object from ModNetworkHub, and
            // every slot reads as missing until it exists.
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
                // Indexes outside 0..11 yield null, so Get, Set and their secondary versions treat
                // them as missing slots.
                default: return null;
            }
        }

        /// <summary>
        /// Registers info pages for the four base-game roles, each under chapter "roles" and group
        /// "native", keyed by the role name passed to ForRole.
        /// </summary>
        private static void RegisterNativeRolePages()
        {
            NativeRole(
                "Lycans Villageois",
                "Villager",
                "Le rôle de base du village.",
                "<b>Camp :</b> village\n" +
                "Tu n'as pas de pouvoir particulier : ta force, c'est la récolte et la parole.\n" +
                "• Ramasse les butins pour remplir l'objectif du village, et mange pour garder ton endurance.\n" +
                "• Observe, écoute, et vote au meeting pour éliminer les loups.\n" +
                "• Le village gagne quand tous les loups sont morts ou quand l'objectif de récolte est atteint (voir aussi le mod Victoire)."
            );
            NativeRole(
                "Lycans Loup",
                "Wolf",
                "Le prédateur du village.",
                "<b>Camp :</b> lycans\n" +
                "La nuit, transforme-toi pour chasser les villageois.\n" +
                "• Sous forme de loup tu es rapide et tu peux tuer ; la transformation et les kills laissent des traces.\n" +
                "• Le jour, fonds-toi parmi les villageois et oriente les votes.\n" +
                "• Les loups gagnent quand il ne reste plus de villageois, ou quand ils sont aussi nombreux qu'eux au meeting."
            );
            NativeRole(
                "Lycans Chasseur",
                "Hunter",
                "Le tireur du village.",
                "<b>Camp :</b> village\n" +
                "Tu as un fusil : vise et tire pour éliminer un suspect.\n" +
                "• Une balle par chargement : ramasse des balles pour recharger.\n" +
                "• Un tir s'entend de loin, et abattre un innocent aide les loups.\n" +
                "• Avec la Revanche du chasseur, ton rôle passe à un villageois à ta mort (fusil vide)."
            );
            NativeRole(
                "Lycans Alchimiste",
                "Alchemist",
                "Le savant du village.",
                "<b>Camp :</b> village\n" +
                "Tu connais les effets des potions de la partie.\n" +
                "• Tu reçois une potion positive au début de la partie et à chaque meeting, si tu as les mains vides.\n" +
                "• Partage tes potions, ou ton savoir, au bon moment."
            );
        }

        private static void NativeRole(string name, string roleKey, string description, string wiki)
        {
            ModConfigRegistry.RegisterInfo(name)
                .Chapter("roles", description)
                .InGroup("native")
                .ForRole(roleKey)
                .Wiki(wiki);
        }
    }
}
