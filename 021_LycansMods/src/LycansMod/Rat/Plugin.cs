/*
 * Turns one random plain villager into the Rat, a solo role whose loot fills its own networked
 * counter instead of the village score. Awake registers texts, settings and the RatState network
 * component, then hooks round start, loot collection, meeting entry, the end-game RPC and each
 * player's Update. Loot raises Stage to 1 once the score reaches MaxScore. Each later meeting
 * entry, run on the server, advances Stage 1 to 2 and then 2 to 3 while the Rat lives, and
 * reaching 3 ends the game. The end-game hook then swaps the banner for the Rat's victory text.
 */
using System.Collections.Generic;
using LycansMods.Shared;

namespace LycansMod.Rat
{
    [BepInEx.BepInPlugin(Guid, Name, Version)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "lycans.rat";
        public const string Name = "Lycans Rat";
        public const string Version = "1.0.3";
        public const string Status = "stable";

        /// <summary>
        /// Shared by the role label and the victory banner so both show the same green tint.
        /// </summary>
        private static readonly UnityEngine.Color RoleColor = new UnityEngine.Color(0.65f, 0.95f, 0.55f);

        /// <summary>
        /// Ordering slots handed to the shared round-start, loot and meeting pipelines registered
        /// in Awake.
        /// </summary>
        private const int RoundStartPriority = 120;
        private const int LootPriority = 20;
        private const int MeetingPriority = 120;

        /// <summary>
        /// Static so the static hooks can read them; they stay null when the DevMode guard stops
        /// Awake before binding.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
        private static BepInEx.Configuration.ConfigEntry<int> _maxScore;

        private static RatState State
        {
            // Looked up on every access, so callers get null until the shared carrier object
            // exists and holds a RatState.
            get { return LycansMods.Shared.ModNetworkHub.Carrier?.GetComponent<RatState>(); }
        }

        private void Awake()
        {
            LycansMods.Shared.Log.Use(Logger);
            // Returning here skips all config, translation and hook registration, leaving the mod
            // inert.
            if (!LycansMods.Shared.DevMode.Guard(this, Name, Status))
            {
                return;
            }

            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut, comme dans l'ancien modpack.");
            _maxScore = Config.Bind(
                "Général",
                "RecolteRequise",
                500,
                new BepInEx.Configuration.ConfigDescription("Points de récolte à atteindre pour le Rat.", new BepInEx.Configuration.AcceptableValueRange<int>(10, 5000)));

            LycansMods.Shared.Translations.Add(
                "ROLE_RAT",
                "Rat", "Rat", "Ratte", "Rata", "Sıçan", "Ratto");

            LycansMods.Shared.Translations.Add(
                "UI_RAT_WIN",
                "Victoire du Rat",
                "The Rat wins",
                "Sieg der Ratte",
                "Victoria de la Rata",
                "Sıçan kazandı",
                "Vittoria del Ratto");

            // Two keys with identical text let ShowScore alternate keys from call to call.
            LycansMods.Shared.Translations.Add("RAT_UI_SCORE", "{1} / {2}", "{1} / {2}", null, null, null, null);
            LycansMods.Shared.Translations.Add("RAT_UI_SCORE_2", "{1} / {2}", "{1} / {2}", null, null, null, null);

            LycansMods.Shared.ModRegistry.Register(Guid, new[] { "role:Rat" });

            LycansMods.Shared.ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("roles", "Un villageois devient le Rat : il récolte pour lui seul et gagne s'il atteint son objectif puis survit.")
                .ForRole("Rat")
                .Wiki(
                    "<b>Camp :</b> seul · <b>Difficulté :</b> difficile\n" +
                    "Au début de la partie, un villageois devient le <b>Rat</b>. Il joue pour lui seul.\n" +
                    "• Ses butins <b>ne comptent pas</b> pour le village : ils remplissent son propre compteur.\n" +
                    "• Une fois son objectif de récolte atteint, il doit <b>survivre à un meeting puis à la nuit suivante</b> : il gagne alors au meeting d'après (« Victoire du Rat »).\n" +
                    "• Il passe pour un villageois et n'a aucun pouvoir actif.")
                .AddInt("Récolte requise",
                    () => _maxScore.Value,
                    v => _maxScore.Value = v,
                    10,
                    5000);

            LycansMods.Shared.ModConfigPanel.EnsureInstalled();
            // Makes the shared carrier host a RatState, which the State property relies on.
            LycansMods.Shared.ModNetworkHub.Register<RatState>();

            LycansMods.Shared.ExtendedRoles.RegisterDisplay(
                LycansMods.Shared.ExtendedRole.Rat,
                "ROLE_RAT",
                RoleColor,
                false,
                null,
                delegate
                {
                    RatState s = State;
                    return s == null ? "" : s.Score + "/" + s.MaxScore;
                });

            // Runs AssignRat only on the server at round start.
            LycansMods.Shared.GameStateRules.OnRoundStartServer(RoundStartPriority, Name, AssignRat);
            LycansMods.Shared.LootRules.Before(LootPriority, Name, OnLoot);
            // Clients skip the check; only the server advances Stage.
            LycansMods.Shared.GameStateRules.AfterEnter(
                GameState.EGameState.Meeting,
                MeetingPriority,
                Name,
                delegate (LycansMods.Shared.StateEnterContext ctx) { if (ctx.IsServer) CheckSurvival(); });

            On.GameManager.Rpc_EndGame += OnEndGame;
            // Runs after every player's Update, but only the local player who is the Rat gets the
            // score overlay.
            On.PlayerController.Update += delegate (On.PlayerController.orig_Update orig, PlayerController self)
            {
                orig(self);
                if (self != null && self == PlayerController.Local && IsRat(self))
                {
                    ShowScore();
                }
            };

            Logger.LogInfo(Name + " " + Version + " chargé (actif=" + _enabled.Value + ").");
        }

        private void Update()
        {
            RatState state = State;
            // Only the state authority writes, copying the config every frame, so settings changed
            // mid-round reach all peers; turning Enabled off makes IsRat false everywhere.
            if (state != null && state.Object.HasStateAuthority)
            {
                state.Enabled = _enabled.Value;
                state.MaxScore = _maxScore.Value;
            }
        }

        // ---------- Rôle ----------

        private static bool IsRat(PlayerController player)
        {
            RatState state = State;
            // Enabled is part of the check, so a disabled mod has no Rat even if an extended role
            // is still set.
            return state != null
                && state.Enabled
                && player != null
                && LycansMods.Shared.ExtendedRoles.Get(player) == LycansMods.Shared.ExtendedRole.Rat;
        }

        private static PlayerController FindRat()
        {
            PlayerController rat = null;
            // Keeps the first match; later Rats, if any, are ignored.
            PlayerRegistry.ForEach(delegate (PlayerController p)
            {
                if (rat == null && IsRat(p))
                {
                    rat = p;
                }
            });
            return rat;
        }

        // ---------- Assignation ----------

        private static void AssignRat()
        {
            RatState state = State;
            if (state == null)
            {
                return;
            }
            // Counters reset before the enabled and battle royale checks, so a disabled round
            // still starts from zero.
            state.Score = 0;
            state.Stage = 0;

            if (!_enabled.Value || GameManager.Instance.BattleRoyale)
            {
                return;
            }

            List<PlayerController> villagers = new List<PlayerController>();
            PlayerRegistry.ForEach(delegate (PlayerController p)
            {
                // Only players who are villagers in both the base and extended role systems
                // qualify.
                if (p != null
                    && p.Role == PlayerController.PlayerRole.Villager
                    && LycansMods.Shared.ExtendedRoles.Get(p) == LycansMods.Shared.ExtendedRole.Villager)
                {
                    villagers.Add(p);
                }
            });

            if (villagers.Count == 0)
            {
                LycansMods.Shared.Log.Info("[Rat] Aucun villageois disponible pour devenir Rat.");
                return;
            }

            // Integer Random.Range excludes the upper bound, so with 4 candidates the index is 0
            // to 3.
            PlayerController chosen = villagers[UnityEngine.Random.Range(0, villagers.Count)];
            LycansMods.Shared.ExtendedRoles.Set(chosen.Index, LycansMods.Shared.ExtendedRole.Rat);
            LycansMods.Shared.Log.Info("[Rat] Rat : " + chosen.PlayerData.Username + " (index " + chosen.Index + ").");
        }

        // ---------- Récolte ----------

        private static void OnLoot(LycansMods.Shared.LootCollectContext ctx)
        {
            RatState state = State;
            // IsRat also fails when the state is missing, so state is non-null past this point.
            if (!IsRat(ctx.Player) || ctx.Loot.ScoreValue <= 0)
            {
                return;
            }

            state.Score += ctx.Loot.ScoreValue;
            // Zeroing the context score keeps this loot out of the village total.
            ctx.Score = 0;

            // Example: MaxScore 500, Score 480, loot worth 30 gives 510, so Stage becomes 1;
            // further loot keeps adding but Stage stays.
            if (state.Stage == 0 && state.Score >= state.MaxScore)
            {
                state.Stage = 1;
                LycansMods.Shared.Log.Info("[Rat] Objectif atteint (" + state.Score + "/" + state.MaxScore + ") : doit survivre au meeting puis à la nuit.");
            }
        }

        // ---------- Survie ----------

        private static void CheckSurvival()
        {
            RatState state = State;
            // Stage 0 means the goal is not reached yet, and Stage 3 means the win was already
            // triggered.
            if (state == null || state.Stage == 0 || state.Stage >= 3)
            {
                return;
            }

            PlayerController rat = FindRat();
            // Only Stage resets, not Score; with Score still at or above MaxScore, the Rat's next
            // positive loot sets Stage back to 1.
            if (rat == null || rat.IsDead)
            {
                LycansMods.Shared.Log.Info("[Rat] Le Rat est mort avant sa victoire.");
                state.Stage = 0;
                return;
            }

            // The first meeting after reaching the goal only advances to Stage 2; the win comes at
            // the following meeting.
            if (state.Stage == 1)
            {
                state.Stage = 2;
                LycansMods.Shared.Log.Info("[Rat] Le Rat a survécu au meeting : victoire s'il survit à la nuit.");
                return;
            }

            LycansMods.Shared.Log.Info("[Rat] Le Rat a survécu à la nuit : victoire du Rat.");
            // Stage 3 is set before the RPC so later meetings return early and OnEndGame sees a
            // Stage of at least 2.
            state.Stage = 3;
            // The Rat win travels as a wolves' win (true); OnEndGame tells it apart by Stage and
            // the Rat being alive.
            GameManager.Rpc_EndGame(GameManager.Instance.Runner, true);
        }

        private static void OnEndGame(On.GameManager.orig_Rpc_EndGame orig, Fusion.NetworkRunner runner, bool wolfWin)
        {
            // The game's own end handling runs first, and the Rat banner then overwrites its
            // transition text.
            orig(runner, wolfWin);
            RatState state = State;

            // Runs only on a player peer with the UI present; any wolves' win that happens while
            // Stage is 2 or more and the Rat lives shows the Rat banner.
            if (!wolfWin || state == null || state.Stage < 2
                || runner == null || !runner.IsPlayer || GameManager.Instance?.gameUI == null)
            {
                return;
            }

            PlayerController rat = FindRat();
            if (rat == null || rat.IsDead)
            {
                return;
            }

            GameManager.Instance.gameUI.UpdateTransitionText("UI_RAT_WIN", RoleColor);
            GameManager.Instance.gameUI.ShowWolvesRecap(true);
            GameManager.Instance.gameUI.StartFade(true);
        }

        private static void ShowScore()
        {
            RatState state = State;
            GameUI gameUi = GameManager.Instance?.gameUI;
            if (gameUi == null || GameManager.State.Current == GameState.EGameState.End)
            {
                return;
            }

            // Picks whichever key differs from the one last shown, so consecutive calls alternate
            // between the two identical texts.
            string key = gameUi.actionShortcut._previousKey != "RAT_UI_SCORE" ? "RAT_UI_SCORE" : "RAT_UI_SCORE_2";
            // Score and MaxScore fill the placeholders of the score text.
            gameUi.UpdateAction(key, Managers.InputActionName.None, state.Score, state.MaxScore);
        }
    }
}
