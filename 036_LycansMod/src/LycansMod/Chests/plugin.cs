using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using Managers;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.Chests
{
    // =====================================================================
    //  Lycans Chests — coffres à ouvrir sur la carte (période d'Halloween).
    //
    //  Des coffres sont posés sur la carte ; LES MÊMES pour tous les
    //  joueurs. En forme humaine, MAINTENIR la touche d'interaction sur un
    //  coffre l'ouvre.
    //
    //  Chaque coffre garde jusqu'à deux loots (état réseau `ChestState`)
    //  jusqu'à ce qu'ils soient RAMASSÉS. Les emplacements libres se
    //  regarnissent quand le loot de la carte se rafraîchit
    //  (`GameManager.UpdateLoot`) ; chacun a une chance (`VidePourcent`)
    //  de rester vide. Admin : *Remplir les coffres* (regarnit à la demande).
    //  Ramasser un loot donne la même récolte et la même nourriture que
    //  ramasser le loot au sol.
    //
    //  Réseau : requêtes `chest.open`, `chest.close`, `chest.trap`,
    //  `chest.take` (valeur = coffre × 10 + slot) et `chest.boom`.
    //  Exposés : `count`, `position`, `root`, `lid`, `isOpen`, `putRare` ;
    //  interne : `lycans.chests.reload`.
    // =====================================================================
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.chests";
        public const string Name = "Lycans Chests";
        public const string Version = "1.0.8";
        public const string Status = "stable";                // stable | beta | alpha | wip | unreleased

        private const int PregamePriority = 117;

        internal const string OpenAction = "chest.open";
        internal const string TakeAction = "chest.take";
        internal const string CloseAction = "chest.close";
        internal const string TrapAction = "chest.trap";
        internal const string BoomAction = "chest.boom";

        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _hold, _openSeconds;
        static ConfigEntry<float> _lidX, _lidY, _lidZ;
        static ConfigEntry<int> _empty, _common, _uncommon, _rare, _legendary, _blastDamage;
        static ConfigEntry<float> _blastRadius, _blastFull;
        static bool _hintShown;

        internal static bool Enabled => _enabled != null && _enabled.Value;
        /// <summary>
        /// Values outside 0.2–10 s are clamped at read time; the config file itself is left
        /// unchanged.
        /// </summary>
        internal static float HoldSeconds => Mathf.Clamp(_hold.Value, 0.2f, 10f);
        internal static float OpenSeconds => Mathf.Clamp(_openSeconds.Value, 0.1f, 5f);
        internal static Vector3 LidAngle => new Vector3(_lidX.Value, _lidY.Value, _lidZ.Value);
        internal static ChestState State => ModNetworkHub.Carrier?.GetComponent<ChestState>();

        void Awake()
        {
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut (période d'Halloween).");
            _hold = Config.Bind("Général", "MaintienSecondes", 1.2f, "Temps à maintenir la touche d'interaction pour ouvrir.");
            _openSeconds = Config.Bind("Couvercle", "DureeSecondes", 0.6f, "Durée de l'ouverture / fermeture du couvercle.");
            _lidX = Config.Bind("Couvercle", "AngleX", -105f, "Rotation du couvercle ouvert (degrés, autour de sa charnière).");
            _lidY = Config.Bind("Couvercle", "AngleY", 0f, "");
            _lidZ = Config.Bind("Couvercle", "AngleZ", 0f, "");
            _empty = Config.Bind("Loot", "VidePourcent", 30, "Chance qu'un emplacement reste vide au rafraîchissement.");
            _blastDamage = Config.Bind("Piège", "DegatsMax", 25, "Dégâts de l'explosion d'un coffre piégé (en % de l'endurance max), au plus près.");
            _blastRadius = Config.Bind("Piège", "RayonMetres", 5f, "Distance maximale touchée par l'explosion.");
            _blastFull = Config.Bind("Piège", "RayonPleinsDegatsMetres", 2f, "En deçà : dégâts maximum ; au-delà, de moins en moins jusqu'au rayon max.");
            _common = Config.Bind("Loot", "PoidsCommun", 60, "");
            _uncommon = Config.Bind("Loot", "PoidsPeuCommun", 28, "");
            _rare = Config.Bind("Loot", "PoidsRare", 10, "");
            _legendary = Config.Bind("Loot", "PoidsLegendaire", 2, "");
            Translations.Add("CHEST_UI_OPEN", "Maintenir {0} : ouvrir le coffre", "Hold {0}: open the chest",
                "{0} halten: Truhe öffnen", "Mantén {0}: abrir el cofre", "{0} basılı tut: sandığı aç", "Tieni premuto {0}: apri il forziere");
            Translations.Add("CHEST_UI_TRAP", "Maintenir {0} : piéger le coffre (fumigène)", "Hold {0}: rig the chest (smoke bomb)",
                "{0} halten: Truhe präparieren (Rauchbombe)", "Mantén {0}: sabotear el cofre (bomba de humo)", "{0} basılı tut: sandığa tuzak kur (sis bombası)",
                "Tieni premuto {0}: sabota il forziere (fumogeno)");
            // {0} = touche d'interaction.
            Translations.Add("CHEST_UI_TAKE", "{0} Récolter", "{0} Collect", "{0} Einsammeln", "{0} Recoger", "{0} Topla", "{0} Raccogli");
            Translations.Add("CHEST_UI_CLOSE", "{0} Fermer le coffre", "{0} Close the chest", "{0} Truhe schließen", "{0} Cerrar el cofre", "{0} Sandığı kapat", "{0} Chiudi il forziere");
            ModRegistry.Register(Guid, new[] { "world:chests" });
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("world",
                    "Des coffres à ouvrir sur la carte, remplis de loot à chaque rafraîchissement.")
                .Wiki("<b>Monde</b>\n"
                    + "Des <b>coffres</b> sont posés sur la carte.\n"
                    + "• <b>Maintiens</b> la touche d'interaction pour l'<b>ouvrir</b> (forme humaine).\n"
                    + "• Il contient jusqu'à <b>deux loots</b>, tirés au hasard selon leur rareté à chaque rafraîchissement du loot ; parfois rien.\n"
                    + "• Ramasser donne la même récolte et la même nourriture qu'un loot de la carte.\n"
                    + "• Un appui court le <b>referme</b> ; il se referme aussi au rafraîchissement.\n"
                    + "• <b>Piège</b> : le <b>Saboteur</b> (forme humaine) qui tient un <b>Fumigène</b> peut <b>piéger</b> un coffre fermé (maintenir la touche d'interaction en le visant ; le fumigène est consommé, rien ne se voit). Le prochain qui l'ouvre déclenche une <b>explosion</b> et de la <b>fumée</b> : tous les joueurs proches perdent de l'<b>endurance</b> (25 % à moins de 2 m, de moins en moins jusqu'à 5 m ; à 0, on meurt).")
                .AddFloat("Temps pour ouvrir (s)", () => _hold.Value, v => _hold.Value = v, 0.2f, 10f)
                .AddInt("Emplacement vide (%)", () => _empty.Value, v => _empty.Value = v, 0, 100)
                .AddInt("Poids commun", () => _common.Value, v => _common.Value = v, 0, 100)
                .AddInt("Poids peu commun", () => _uncommon.Value, v => _uncommon.Value = v, 0, 100)
                .AddInt("Poids rare", () => _rare.Value, v => _rare.Value = v, 0, 100)
                .AddInt("Poids légendaire", () => _legendary.Value, v => _legendary.Value = v, 0, 100);
            ModConfigPanel.EnsureInstalled();
            ModNetworkHub.Register<ChestState>();
            ChestPlacements.Load();
            // The reload action reloads placements and rebuilds chest objects; it is published on
            // the AppDomain so other code can call it by key.
            AppDomain.CurrentDomain.SetData("lycans.chests.reload", new Action(() =>
            {
                ChestPlacements.Load();
                Chests.Rebuild();
            }));

            gameObject.AddComponent<Chests>();
            AppDomain.CurrentDomain.SetData("lycans.chests.prefab", (Func<GameObject>)Chests.LoadPrefab);
            LootHooks.PublishChests((center, radius, chance) => RefillNear(center, radius, chance));
            ChestHooks.Publish(new Hashtable
            {
                ["count"] = (Func<int>)(() => Mathf.Min(ChestPlacements.All.Count, ChestState.MaxChests)),
                ["position"] = (Func<int, Vector3>)Chests.Position,
                ["root"] = (Func<int, Transform>)Chests.RootOf,
                ["lid"] = (Func<int, Transform>)Chests.LidOf,
                ["isOpen"] = (Func<int, bool>)(i => State != null && State.Object != null && State.Object.IsValid && State.IsOpen(i)),
                ["putRare"] = (Func<int, int, bool>)PutRare,
            });

            ActionRequests.Register(OpenAction, (p, i, _) => ServerOpen(p, i));
            ActionRequests.Register(CloseAction, (p, i, _) => ServerClose(p, i));
            // Take requests pack chest and slot into one value as chest × 10 + slot, so value 73
            // means chest 7, slot 3. Slot must stay under 10 for this split to hold; ServerTake
            // rejects any slot outside 0–1 anyway.
            ActionRequests.Register(TakeAction, (p, v, _) => ServerTake(p, v / 10, v % 10));
            ActionRequests.Register(TrapAction, (p, i, _) => ServerTrap(p, i));
            ActionRequests.Register(BoomAction, (p, i, _) => Chests.Boom(i));
            On.GameManager.UpdateLoot += (orig, self, reset) =>
            {
                // The original loot update runs first. Chests are refilled only on the server and
                // only while the mod is enabled.
                orig(self, reset);
                if (self == null || self.Runner == null || !self.Runner.IsServer || !Enabled) return;
                Refill(self.MapID);
            };

            // Les coffres sont vidés à l'entrée en pregame (serveur seul),
            // avant les rafraîchissements du loot.
            GameStateRules.AfterEnter(GameState.EGameState.Pregame, PregamePriority, Name,
                ctx =>
                {
                    ChestState s = State;
                    // Only the server clears state, and only if the networked object is valid;
                    // clients entering pregame do nothing here.
                    if (ctx.IsServer && s != null && s.Object != null && s.Object.IsValid) s.Clear();
                });
            // Admin : regarnit les coffres.
            AdminCommands.Register("Coffres", "Remplir les coffres",
                () => Refill(GameManager.Instance != null ? GameManager.Instance.MapID : 0),
                () => State != null && State.Object != null && State.Object.IsValid);
            AdminCommands.Register("Coffres", "Ouvrir / fermer le coffre visé", () =>
            {
                int c = Chests.Looked();
                // This flips open state directly, with no trap, range or role checks.
                if (c >= 0 && State != null) State.SetOpen(c, !State.IsOpen(c));
            }, () => Chests.Looked() >= 0);
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}, {ChestPlacements.All.Count} coffre(s)).");
        }

        // Indice d'interaction (client, chaque trame) sur un coffre vu en
        // forme humaine. `HideInteraction` n'est appelé qu'une fois, après
        // un indice affiché par ce mod, et seulement sans autre cible.
        internal static void UpdateHint()
        {
            PlayerController p = PlayerController.Local;
            GameUI ui = GameManager.Instance != null ? GameManager.Instance.gameUI : null;
            if (ui == null) return;
            // No chest hint is shown while the player already has another interaction target or is
            // aiming.
            int aim = p != null && p._targetObject == null && !p.IsAiming
                ? (int)Chests.AimOf(p, out _, out _) : (int)Chests.Aim.None;
            string msg = aim == (int)Chests.Aim.TrapChest ? "CHEST_UI_TRAP"
                : aim == (int)Chests.Aim.CloseChest ? "CHEST_UI_CLOSE"
                : aim == (int)Chests.Aim.Take ? "CHEST_UI_TAKE"
                : aim == (int)Chests.Aim.OpenChest ? "CHEST_UI_OPEN" : null;
            if (msg != null)
            {
                ui.UpdateInteraction(msg, Color.white, InputActionName.Interact);
                _hintShown = true;
            }
            else if (_hintShown)
            {
                _hintShown = false;
                // Un autre mod a pu afficher l'indice depuis : ne pas effacer le sien.
                if (p == null || p._targetObject == null) ui.HideInteraction();
            }
        }

        // Requête réseau vers l'hôte (client non-hôte) — no-op ailleurs.
        internal static void Request(string action, PlayerController player, int value)
        {
            if (ActionRequests.ShouldSendFrom(player)) ActionRequests.Request(action, player, value);
        }

        // Contrôles communs aux requêtes : coffre valide, joueur en vie
        // et humain (un loup ne touche pas au coffre) à moins de 4 m du coffre.
        static bool CanUse(PlayerController p, int chest)
        {
            ChestState s = State;
            return Enabled && p != null && !p.IsDead && !p.IsWolf
                && s != null && s.Object != null && s.Object.IsValid
                && chest >= 0 && chest < ChestState.MaxChests && chest < ChestPlacements.All.Count
                && GameManager.State.Current == GameState.EGameState.Play
                && Vector3.Distance(p.transform.position, Chests.Position(chest)) <= 4f;
        }

        static void ServerOpen(PlayerController p, int chest)
        {
            if (!CanUse(p, chest) || State.IsOpen(chest)) return;
            // A before-open hook returning true cancels the open completely, before any trap is
            // triggered.
            if (ChestHooks.RaiseBeforeOpen(p, chest)) return;
            // The trap is checked and cleared before the chest is marked open. That way the
            // explosion fires exactly once, and the opener still gets the chest.
            if (State.Trapped(chest))
            {
                // Coffre piégé : le drapeau tombe à l'ouverture et le coffre
                // explose.
                State.SetTrapped(chest, false);
                Explode(p, chest);
                Achievements.ReportTo(p, "inc", "chests_blown");   // déclencher un piège
            }
            State.SetOpen(chest, true);
            Achievements.ReportTo(p, "inc", "chests_opened");      // ouvrir un coffre
            Achievements.ReportTo(p, "inc", "game.chests_opened");  // … (par partie)
            Log.Info($"[Chests] Coffre #{chest + 1} ouvert par {p.PlayerData.Username}.");
        }

        // Saboteur + fumigène en main : pose un piège sur un coffre fermé et
        // non encore miné ; le fumigène est consommé.
        static void ServerTrap(PlayerController p, int chest)
        {
            // The smoke item is read only after CanTrap succeeds. It is destroyed after the flag
            // is set, so a missing item object never blocks the trap.
            if (!CanUse(p, chest) || State.IsOpen(chest) || State.Trapped(chest) || !Chests.CanTrap(p)) return;
            Item smoke = p.Item;
            State.SetTrapped(chest, true);
            Achievements.ReportTo(p, "inc", "chests_trapped");     // miner un coffre
            if (smoke != null && smoke.Object != null) smoke.DestroyItem();   // le fumigène est consommé
            Log.Info($"[Chests] Coffre #{chest + 1} piégé par {p.PlayerData.Username}.");
        }

        // Détonation d'un coffre piégé : diffusion de l'explosion, fumée
        // (le prefab de `SmokeItem` est repris d'un item existant) et perte
        // d'endurance pour chaque joueur proche (à 0, un humain meurt ; un
        // loup garde au moins 0,25).
        static void Explode(PlayerController opener, int chest)
        {
            Vector3 center = Chests.Position(chest) + Vector3.up * 0.5f;
            ActionRequests.Broadcast(BoomAction, opener, chest);
            SmokeItem src = Resources.FindObjectsOfTypeAll<SmokeItem>()
                .FirstOrDefault(s => s != null && s.smokePrefab != null);
            // Smoke only appears if some loaded SmokeItem has a prefab; damage applies either way.
            if (src != null && opener.Runner != null)
                opener.Runner.Spawn(src.smokePrefab, Vector3.zero, Quaternion.identity, null,
                    (runner, no) => { no.GetComponent<Smoke>()?.Init(center); });
            float radius = Mathf.Max(0.5f, _blastRadius.Value);
            // The full-damage radius can never exceed the blast radius, and the blast radius is at
            // least 0.5 m.
            float full = Mathf.Clamp(_blastFull.Value, 0f, radius);
            int max = GameManager.Instance.MaxHunger;
            PlayerRegistry.ForEach(player =>
            {
                if (player == null || player.IsDead) return;
                // Distance is measured from a point 0.9 m above the player's feet to a centre 0.5
                // m above the chest, so it is never a pure ground distance.
                float d = Vector3.Distance(player.transform.position + Vector3.up * 0.9f, center);
                if (d > radius) return;
                // Linear falloff beyond the full-damage radius. With full = 2 and radius = 5, a
                // player at 3.5 m gets 1 − 1.5/3 = 0.5 of the maximum damage. The divisor is
                // floored at 0.01 so full == radius cannot divide by zero.
                float falloff = d <= full ? 1f : 1f - (d - full) / Mathf.Max(0.01f, radius - full);
                // With DegatsMax = 25 and MaxHunger = 100, a player inside the full radius loses
                // 25 endurance.
                float dmg = _blastDamage.Value / 100f * max * falloff;
                if (dmg <= 0f) return;
                // A wolf is never brought below 0.25 and is never killed here; only humans die
                // when they reach 0.
                if (player.IsWolf) player.Hunger = Mathf.Max(player.Hunger - dmg, 0.25f);
                else
                {
                    player.Hunger = Mathf.Max(player.Hunger - dmg, 0f);
                    if (player.Hunger <= 0f) player.Rpc_Kill(PlayerRef.None);
                }
                Log.Info($"[Chests] Explosion du coffre #{chest + 1} : {player.PlayerData.Username} à {d:0.0} m perd {dmg:0} d'endurance.");
            });
        }

        // Refermer : serveur autoritaire — un coffre ouvert se referme
        // (le loot non ramassé reste en place).
        static void ServerClose(PlayerController p, int chest)
        {
            if (CanUse(p, chest) && State.IsOpen(chest)) State.SetOpen(chest, false);
        }

        // Récolte : serveur autoritaire — le loot est PRIS tant que le coffre
        // est ouvert.
        static void ServerTake(PlayerController p, int chest, int slot)
        {
            if (!CanUse(p, chest) || !State.IsOpen(chest) || slot < 0 || slot >= ChestState.Slots) return;
            int kind = State.Loot(chest, slot);
            Chests.ScanKinds();
            // Kinds are rescanned before the index is checked, because a stored kind index is only
            // meaningful against the current Kinds list. An empty slot (−1) fails this check.
            if (kind < 0 || kind >= Chests.Kinds.Count) return;
            Chests.LootKind k = Chests.Kinds[kind];
            GameManager gm = GameManager.Instance;
            // Étapes de récolte tierces : un préfixe peut annuler le
            // ramassage ou modifier l'or récolté / la nourriture reçue
            // (clés `score` et `hunger`).
            IDictionary<string, object> lootData = k.Source != null ? LootRules.NewData(p, k.Source) : null;
            if (lootData != null && HookPipeline.RunBefore("Loot.Rpc_Collect", lootData))
            {
                Log.Info("[Chests] Ramassage annulé par une étape de récolte (joueur " + p.Index + ").");
                return;
            }
            // When a third-party pipeline runs, its score and hunger values replace the loot
            // kind's defaults. The casts assume both keys hold ints.
            int score = lootData != null ? (int)lootData["score"] : k.Score;
            int hunger = lootData != null ? (int)lootData["hunger"] : k.Hunger;
            // Même récolte que `Loot.Rpc_Collect`.
            if (p.Role != PlayerController.PlayerRole.Wolf)
                p.Feed((int)(hunger / 100f * gm.MaxHunger));
            // Score is not changed in battle royale, and it never drops below 0.
            if (!gm.BattleRoyale) gm.Score = Mathf.Max(0, gm.Score + score);
            // The slot is emptied only after the rewards are applied, and only on the server, so a
            // second take of the same slot finds −1 and is rejected.
            State.SetLoot(chest, slot, -1);
            GameManager.Rpc_BroadcastFollowSound(p.Runner, "LOOT", Chests.SlotPosition(chest, slot), 8f, 0.5f);
            if (lootData != null)
            {
                lootData["score"] = score;
                lootData["hunger"] = hunger;
                HookPipeline.RunAfter("Loot.Rpc_Collect", lootData);
            }
            Log.Info($"[Chests] {p.PlayerData.Username} ramasse {k.Mesh.name} (coffre #{chest + 1}) : récolte {score}, nourriture {hunger}.");
        }

        // Ajoute des loots aux coffres proches de `center` (serveur seul) —
        // chaque slot libre a `chance` % de chances d'en recevoir un (tirage
        // pondéré par carte et rareté), sans changer l'ouverture des coffres.
        // Retourne le nombre de loots ajoutés.
        static int RefillNear(Vector3 center, float radius, int chance)
        {
            ChestState s = State;
            if (!Enabled || s == null || s.Object == null || !s.Object.IsValid) return 0;
            Chests.ScanKinds();
            List<int> cand = Candidates(GameManager.Instance != null ? GameManager.Instance.MapID : 0);
            int[] weights = Weights();
            int added = 0;
            // Chest count is capped at 32 everywhere, matching the bound checked in CanUse and
            // PutRare. Placements beyond 32 are ignored.
            for (int i = 0; i < ChestPlacements.All.Count && i < ChestState.MaxChests; i++)
            {
                if (Vector3.Distance(Chests.Position(i), center) > radius) continue;
                for (int slot = 0; slot < ChestState.Slots; slot++)
                {
                    // Here `chance` is the percent that a free slot is filled, the opposite sense
                    // of VidePourcent in Refill. A chance of 0 never fills, and 100 always fills.
                    if (s.Loot(i, slot) >= 0 || UnityEngine.Random.Range(0, 100) >= chance) continue;
                    int kind = Pick(cand, weights);
                    if (kind < 0) continue;
                    s.SetLoot(i, slot, kind);
                    added++;
                }
            }
            if (added > 0) Log.Info($"[Chests] Louche : {added} loot(s) ajouté(s) dans les coffres proches.");
            return added;
        }

        // Loots proposés par les coffres pour la carte demandée : ceux de
        // cette carte, ou tous si aucun n'y est déclaré.
        static List<int> Candidates(int map)
        {
            List<int> cand = Enumerable.Range(0, Chests.Kinds.Count).Where(i => Chests.Kinds[i].Map == map).ToList();
            // If the map declares no kinds of its own, every known kind is offered, so a chest on
            // an unlisted map still refills.
            if (cand.Count <= 0) cand = Enumerable.Range(0, Chests.Kinds.Count).ToList();
            return cand;
        }

        // Poids de tirage par rareté (commun, peu commun, rare, légendaire).
        static int[] Weights() => new[] { _common.Value, _uncommon.Value, _rare.Value, _legendary.Value };

        // Chaque coffre reçoit (si libre) jusqu'à deux loots tirés au hasard ;
        // `VidePourcent` = chance qu'un emplacement reste vide. Les coffres
        // repassent fermés (les loots non ramassés y restent).
        static void Refill(int map)
        {
            ChestState s = State;
            if (s == null || s.Object == null || !s.Object.IsValid) return;
            Chests.ScanKinds();
            List<int> cand = Candidates(map);
            int[] weights = Weights();
            int filled = 0;
            for (int i = 0; i < ChestPlacements.All.Count && i < ChestState.MaxChests; i++)
            {
                // Every chest is closed on refill, including ones with no free slot.
                s.SetOpen(i, false);
                for (int slot = 0; slot < ChestState.Slots; slot++)
                {
                    // Each free slot is skipped with probability VidePourcent. At 30, about 70% of
                    // free slots get a loot. Slots already holding loot are kept as they are.
                    if (s.Loot(i, slot) >= 0 || cand.Count == 0 || UnityEngine.Random.Range(0, 100) < _empty.Value) continue;
                    int kind = Pick(cand, weights);
                    if (kind < 0) continue;
                    s.SetLoot(i, slot, kind);
                    filled++;
                }
            }
            Log.Info($"[Chests] Coffres remplis : {filled} loot(s).");
            // The refill event reports night only when the lighting manager's network object is
            // valid.
            ChestHooks.RaiseRefill(GameManager.LightingManager != null && GameManager.LightingManager.Object != null
                && GameManager.LightingManager.Object.IsValid && GameManager.LightingManager.IsNight);
        }

        // Dépôt d'un loot de rareté ≥ 2 (rare / légendaire) dans
        // l'emplacement donné (serveur seul) ; false si l'état est invalide
        // ou s'il n'y a pas de loot ≥ rare pour la carte.
        static bool PutRare(int chest, int slot)
        {
            ChestState s = State;
            if (s == null || s.Object == null || !s.Object.IsValid
                || chest < 0 || chest >= ChestState.MaxChests || slot < 0 || slot >= ChestState.Slots) return false;
            Chests.ScanKinds();
            var cand = Candidates(GameManager.Instance != null ? GameManager.Instance.MapID : 0)
                .Where(i => Chests.Kinds[i].Rarity >= 2).ToList();
            if (cand.Count == 0) return false;
            s.SetLoot(chest, slot, cand[UnityEngine.Random.Range(0, cand.Count)]);
            return true;
        }

        // Tirage pondéré par rareté parmi les loots proposés ; -1 si aucun.
        static int Pick(List<int> candidates, int[] weights)
        {
            // Rarity is clamped to 0–3 to index the four weights, and negative weights count as 0.
            // If every candidate weighs 0, Pick returns −1 and the slot stays empty.
            int total = candidates.Sum(i => Mathf.Max(0, weights[Mathf.Clamp(Chests.Kinds[i].Rarity, 0, 3)]));
            if (total <= 0) return -1;
            // Worked example: weights 60/28/10/2 with one candidate of each rarity give a total of
            // 100. A roll of r = 95 falls past 60 + 28 = 88 and past 98? No, past 88 only, so the
            // rare candidate is chosen: 95 − 60 − 28 − 10 < 0.
            int r = UnityEngine.Random.Range(0, total);
            foreach (int i in candidates)
            {
                r -= Mathf.Max(0, weights[Mathf.Clamp(Chests.Kinds[i].Rarity, 0, 3)]);
                if (r < 0) return i;
            }
            return -1;
        }
    }

    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.Chests";
        public const string PLUGIN_NAME = "LycansMod.Chests";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
