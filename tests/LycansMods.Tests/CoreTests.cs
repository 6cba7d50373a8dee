/*
 * Tests the core mod's hook pipeline and its network plumbing. A static constructor registers a
 * test plug-in's steps on every rule family, once per process. Each step acts only while its flag
 * is in Flags or its static field is set, so a test switches one on briefly and otherwise the game
 * runs unchanged. Observing steps record into Seen, which tests clear and then read. Network tests
 * set Runner.AsClient to play a client, and replay recorded outgoing messages as incoming ones to
 * play the other side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using Role = PlayerController.PlayerRole;

namespace LycansMods.Tests
{
    public class CoreEffect : Effect
    {
        /// <summary>
        /// A negative effect lets the potion test check that the second potion drawn is positive.
        /// </summary>
        public CoreEffect() { effectType = EffectType.Negative; }
    }

    public class CoreTests
    {
        // A test plug-in's steps, each acting only while its flag is on (or its value set).
        private static readonly HashSet<string> Flags = new HashSet<string>();
        /// <summary>
        /// Observing steps append short records here, such as "tp" plus a name or "speed×10" plus a
        /// rounded speed.
        /// </summary>
        private static readonly List<string> Seen = new List<string>();
        /// <summary>
        /// This is the player the can-move, movement, vote and scale steps act on; null turns those
        /// steps off.
        /// </summary>
        private static PlayerController _player;
        /// <summary>
        /// When the aim finds _offered, the object-target step swaps in _swap; the second scale
        /// factor also halves _offered.
        /// </summary>
        private static GameObject _offered, _swap;
        /// <summary>
        /// A _reach of 0 leaves the game's reach alone, and a _size of 1 leaves the scale alone.
        /// </summary>
        private static float _reach, _size = 1f;
        private static CanMoveDecision _canMove;
        private static VictoryDecision _victory;

        /// <summary>
        /// The static constructor runs once for the class, so the steps are not registered again
        /// for each test.
        /// </summary>
        static CoreTests()
        {
            const string owner = "tests (core)";
            // The |= adds this step's cancel without clearing one set by another step.
            GameStateRules.BeforeEnter(GameState.EGameState.Meeting, 50, owner, ctx => ctx.Cancel |= Flags.Contains("meeting"));
            GameStateRules.AfterEnter(GameState.EGameState.Meeting, 50, owner, ctx => Seen.Add("meeting"));
            InteractRules.Before(50, owner, ctx => ctx.Handled |= Flags.Contains("interact"));
            HookPipeline.Register(InteractRules.Method, 50, owner, HookPhase.After, d => Seen.Add("interact"));
            // The first entry of the "values" array is the reach the interact ray uses, replaced
            // only while _reach is set.
            HookPipeline.Register("PlayerInteract.Update", 50, owner, HookPhase.Before, d => { if (_reach > 0f) ((float[])d["values"])[0] = _reach; });
            // The step returns true only when it replaced the target.
            ObjectTargetRules.Offer(50, owner, ctx => { if (ctx.Target != _offered) return false; ctx.Target = _swap; return true; });
            PlayerTargetRules.AdjustRange(50, owner, ctx => { if (_reach > 0f) ctx.Range = _reach; });
            CanMoveRules.Decide(10, owner, p => p == _player ? _canMove : CanMoveDecision.NoOpinion);
            // The speed is recorded ×10 and rounded (2.0 → 20), and X = 1 forces a sideways input
            // so the player moves.
            MovementRules.Before(50, owner, ctx => { if (ctx.Player == _player) { Seen.Add("speed×10 " + Mathf.RoundToInt(ctx.Speed * 10f)); ctx.X = 1f; } });
            MovementRules.After(50, owner, ctx => { if (ctx.Teleported) Seen.Add("tp " + ctx.Player.PlayerData.Username); });
            LootRules.Before(50, owner, ctx => { if (Flags.Contains("score")) ctx.Score = -1000; });
            // Priority 51 writes the cancel flag after the priority-50 step has run.
            HookPipeline.Register(LootRules.Method, 51, owner, HookPhase.Before, d => d["cancel"] = HookPipeline.Box(Flags.Contains("noloot")));
            // The chosen player's vote counts as ten.
            VoteRules.Before(50, owner, ctx => { if (_player != null) ctx.SetWeight(_player, 10); });
            VictoryRules.Decide(50, owner, ctx => _victory);
            LightingRules.OnNightChanged(50, owner, ctx => Seen.Add(ctx.IsNightTime ? "night" : "day"));
            LightingRules.ForceFlatAmbient(50, owner, ctx => Flags.Contains("flat"));
            HookPipeline.Register("GameManager.SpawnRandomItems", 50, owner, HookPhase.Before, d => d["cancel"] = HookPipeline.Box(Flags.Contains("noitems")));
            // The effect is never put in potions (the first callback returns false) and lasts 2;
            // its apply callback records the player and the server flag.
            CustomEffects.Define("CoreEffect", typeof(CoreEffect), () => false, () => 2f, (p, server) => Seen.Add("drink " + p.PlayerData.Username + " " + server));
            PlayerScaleRules.Factor(50, owner, p => p == _player ? _size : 1f);
            PlayerScaleRules.Factor(51, owner, p => p.gameObject == _offered ? 0.5f : 1f, true);
            // Returning null means the step only records that it was asked.
            CustomAnimations.RegisterExtraAnimator(owner, p => { Seen.Add("pose " + p.PlayerData.Username); return null; });
        }

        public CoreTests() => Game.Start();

        private static Fusion.NetworkRunner Runner => LycansGame.Runner;
        private static GameManager Gm => GameManager.Instance;
        private static PlayerController P(string name) => Game.Player(name);
        private static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>();

        // Runs the commands with a flag on.
        private static void With(string flag, params string[] commands)
        {
            Flags.Add(flag);
            // The finally block removes the flag even when a command throws, so the step cannot
            // stay on for later tests.
            try { Game.Run(commands); } finally { Flags.Remove(flag); }
        }

        // A round where only Félix is a wolf.
        private static void Round()
        {
            Game.Round();
            // Every player gets a role again, so exactly one is a wolf whatever the round drew.
            foreach (PlayerController p in LycansGame.Players) p.Role = p == P("Félix") ? Role.Wolf : Role.Villager;
        }

        // Frames as a client of the session (it sends its mod list once per runner).
        private static void ClientFrames(int count)
        {
            Runner.AsClient = true;
            // The finally block returns to host mode even if a frame throws.
            try { Game.Run("frames " + count); } finally { Runner.AsClient = false; }
        }

        // What this machine sent for an action, from message "from" on (ActionRouter: header, hash, actor, value, position).
        private static List<byte[]> Sent(string action, int from = 0)
            => Runner.SentRpcs.Skip(from).Where(m => BitConverter.ToInt32(m, 8) == ModProposals.Hash(action)).ToList();

        // The messages, arriving from the machine of the actor.
        private static void Replay(IEnumerable<byte[]> messages, PlayerController actor)
        {
            foreach (byte[] message in messages.ToList())
            {
                // Changing a copy leaves the recorded message intact; bytes 12 to 15 hold the
                // actor's index.
                byte[] copy = (byte[])message.Clone();
                BitConverter.GetBytes(actor.Index).CopyTo(copy, 12);
                Runner.ReceiveRpc(copy);
            }
        }

        // The mod list of the player's machine (the host's, but for "missing"), as VersionGate sends it: 6 bytes a packet.
        private static void SendList(PlayerController from, string missing = null)
        {
            // These keys are always left out of the list.
            var tools = new[] { "lycans.debug", "lycans.map-tools", "lycans.skin-calibration", "lycans.freezetime", "lycans.barricade.editor", "lycans.weather.editor", "lycans.demon-car-tuner", "lycans.customcode" };
            // Each entry is key=version=name, sorted by ordinal key and joined with newlines;
            // disabled plug-ins and the "missing" one are skipped.
            byte[] b = System.Text.Encoding.UTF8.GetBytes(string.Join("\n", Chainloader.PluginInfos
                .Where(kv => kv.Key.StartsWith("lycans.") && kv.Key != missing && !tools.Contains(kv.Key) && kv.Value.Instance?.enabled != false)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value.Metadata.Version + "=" + kv.Value.Metadata.Name)));
            // This is the packet count rounded up; a 13-byte list needs (13 + 5) / 6 = 3 packets,
            // and the last one is padded with zeros.
            int total = (b.Length + 5) / 6;
            for (int k = 0; k < total; k++)
            {
                int B(int j) => k * 6 + j < b.Length ? b[k * 6 + j] : 0;
                // The value packs 9 in the top byte, the packet index from bit 12 and the total in
                // the low 12 bits; the position carries the six bytes as three 16-bit pairs. For
                // packet 2 of 3 the value is 9<<24 | 2<<12 | 3.
                ActionRequests.Request("core.modlist", from, 9 << 24 | k << 12 | total, new Vector3(B(0) | B(1) << 8, B(2) | B(3) << 8, B(4) | B(5) << 8));
            }
        }

        [Fact]
        public void LoadBindsTheConfigAndKeepsTheLanguage()
        {
            BaseUnityPlugin core = Chainloader.PluginInfos["lycans.core"].Instance;
            // The config's keys and defaults are listed in the order they were bound.
            Assert.Equal("Langue=auto ModeDev=False BandeauAvertissement=False VersionsStrictes=True RefuserSansMods=True",
                string.Join(" ", core.Config.Values.Select(e => e.Definition.Key + "=" + e.DefaultValue)));
            Assert.True(Game.Logged(0, "Lycans Core 1.0.11 chargé."));
            Translations.SetLanguage("de");
            // Setting the language writes it to the config, and the next line puts it back.
            Assert.Equal("de", Game.Config<string>("lycans.core", "Général", "Langue").Value);
            Translations.SetLanguage("auto");
            int mark = Game.Mark;
            core.GetType().GetMethod("Install", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(core, new object[] { "Essai", (Action)(() => throw new InvalidOperationException()) });
            Assert.True(Game.Logged(mark, "Essai : non installé, le jeu d'origine reste actif"));
        }

        [Fact]
        public void LanternSwapsItsLastMaterialAndPanelsStillTheCamera()
        {
            Lantern lantern = GameObject.CreatePrimitive(PrimitiveType.Cylinder).AddComponent<Lantern>();
            lantern._meshRenderer = lantern.GetComponent<MeshRenderer>();
            lantern._onMaterial = new Material(Shader.Find("Standard"));
            Material body = new Material(Shader.Find("Standard")), leaked = new Material(Shader.Find("Standard")) { name = "Off (Instance)" };
            lantern._meshRenderer.sharedMaterials = new[] { body, leaked };
            lantern.Switch(true);
            // Switching on replaces the last material with the lit one and keeps the body
            // material.
            Assert.Equal(new[] { body, lantern._onMaterial }, lantern._meshRenderer.sharedMaterials);
            // Unity destroys objects at the end of the frame, so one frame passes before the
            // replaced instance reads as destroyed.
            Game.Run("frames 1");
            Assert.True(leaked == null);
            UnityEngine.Object.Destroy(lantern.gameObject);

            LocalCameraHandler camera = P("1").LocalCameraHandler;
            CursorControl.Request();
            camera.SetViewInputVector(Vector2.one);
            CursorControl.Release();
            // Input set while a panel holds the cursor is zeroed, even after the cursor is
            // released.
            Assert.Equal(Vector2.zero, camera._viewInput);
            camera.SetViewInputVector(Vector2.one);
            Assert.Equal(Vector2.one, camera._viewInput);
            // The view input is reset so the camera does not keep turning in later tests.
            camera.SetViewInputVector(Vector2.zero);
        }

        [Fact]
        public void ActionsRunOnTheHostAndBroadcastsOnEveryMachine()
        {
            var got = new List<string>();
            ActionRequests.Register("tests.core", (p, value, pos) => got.Add(p.PlayerData.Username + value + pos.z));
            int sent = Runner.SentRpcs.Count;
            // On the host, a request runs right away ("Bruno15"), while a broadcast runs locally
            // and also sends one message ("Bruno20").
            ActionRequests.Request("tests.core", P("Bruno"), 1, Vector3.forward * 5f);
            ActionRequests.Broadcast("tests.core", P("Bruno"), 2);
            // Receiving that broadcast as a client would runs the handler a second time.
            Runner.ReceiveRpc(Assert.Single(Runner.SentRpcs.Skip(sent))); // as each client gets it
            Runner.AsClient = true;
            // As a client, a request is only sent; it runs when the host receives it ("Chloé37").
            ActionRequests.Request("tests.core", P("Chloé"), 3, Vector3.forward * 7f);
            Runner.AsClient = false;
            Runner.ReceiveRpc(Runner.SentRpcs.Last()); // the host gets the client's request
            Assert.Equal(new[] { "Bruno15", "Bruno20", "Bruno20", "Chloé37" }, got);
        }

        [Fact]
        public void HostReplicatesModSettingsAndClientsGetTheirsBack()
        {
            float value = 5f;
            ModConfigRegistry.RegisterMod("Lycans Core Tests", () => true, null).AddFloat("Réglage", () => value, v => value = v, 0f, 10f);
            Game.Run("frames 30");
            var sync = ModNetworkHub.Carrier.GetComponent<LycansMod.Core.ConfigSync>();
            // The sync holds at least this test's setting and at most MaxEntries.
            Assert.InRange(sync.Count, 2, LycansMod.Core.ConfigSync.MaxEntries);
            value = 7f;
            // As a client, the local value 7 is overwritten by the host's 5.
            ClientFrames(30);
            Assert.Equal(5f, value);
            // When the sync object despawns, the client gets its own value 7 back.
            sync.Despawned(Runner, true);
            Assert.Equal(7f, value);
        }

        [Fact]
        public void HostPublishesItsModsAndADifferingClientIsWarned()
        {
            var hosted = Runner.SessionInfo.Properties.ToDictionary(kv => kv.Key, kv => kv.Value);
            // The host publishes lycdev = 1 because dev mode is on here.
            Assert.Equal(1, (int)hosted["lycdev"]);
            Assert.True(new[] { "lycnet", "lycmods", "lyccount" }.All(hosted.ContainsKey));
            var banner = Game.Config<bool>("lycans.core", "Connexion", "BandeauAvertissement");
            // The session is made to claim a host without dev mode, so the client sees a mismatch.
            Runner.SessionInfo.UpdateCustomProperties(new Dictionary<string, Fusion.SessionProperty>(hosted) { ["lycdev"] = 0 });
            int mark = Game.Mark;
            banner.Value = Runner.AsClient = true;
            // Spawned runs the session check; the finally block puts back host mode, the banner
            // setting and the real properties.
            try { Gm.Spawned(); Game.Run("frames 1"); }
            finally { banner.Value = Runner.AsClient = false; Runner.SessionInfo.UpdateCustomProperties(hosted); }
            Assert.True(Game.Logged(mark, "[SessionCheck] You are in DEV mode, the host is not"));
            Assert.Contains(GUI.Drawn, l => l.StartsWith("You are in DEV mode"));
        }

        [Fact]
        public void HostRefusesDifferingOrSilentClients()
        {
            var silent = Game.Config<bool>("lycans.core", "Connexion", "RefuserSansMods");
            PlayerController zoe = LycansGame.AddPlayer("Zoé", Runner.AddPlayer()), yann = LycansGame.AddPlayer("Yann", Runner.AddPlayer()), xavier = null;
            int mark = Game.Mark;
            try
            {
                // Every other player sends the host's exact list; one added player sends nothing
                // and the other a list without the core plug-in.
                foreach (PlayerController p in LycansGame.Players.Skip(1).Where(p => p != yann && p != zoe)) SendList(p);
                SendList(zoe, "lycans.core");
                Assert.True(Game.Logged(mark, "[VersionGate] Bruno : mêmes mods et mêmes versions."));
                silent.Value = true;
                // After 160 frames, the player with a differing list is refused, but the silent
                // one is still waiting.
                Game.Run("frames 160");
                Assert.True(Game.Logged(mark, "[VersionGate] Zoé refusé (1 différence(s))") && zoe.IsDisconnected && !yann.IsDisconnected);
                // After 850 more frames, the silent player is refused as well.
                Game.Run("frames 850");
                Assert.True(yann.IsDisconnected && !P("Bruno").IsDisconnected);
                // Xavier takes the place of Zoé, who was checked: his own silence counts.
                int place = zoe.Index;
                Runner.Despawn(zoe.Object);
                Runner.Despawn(yann.Object);
                xavier = LycansGame.AddPlayer("Xavier", Runner.AddPlayer());
                // The new player reuses the refused player's index; the silence check must not
                // count the earlier player's list as his.
                Assert.Equal(place, xavier.Index);
                Game.Run("frames 1010");
                Assert.True(xavier.IsDisconnected);
            }
            finally { silent.Value = false; Runner.Despawn(zoe.Object); Runner.Despawn(yann.Object); Runner.Despawn(xavier?.Object); }
        }

        [Fact]
        public void ClientSendsItsListOnceAndShowsTheVerdict()
        {
            // The list goes once per runner: now, or in an earlier test's client frames.
            ClientFrames(20);
            int sent = Runner.SentRpcs.Count;
            ClientFrames(20);
            // The second batch of client frames sends no mod list, because it goes once per
            // runner.
            Assert.Empty(Sent("core.modlist", sent));
            // The host refuses Zoé; on her machine (played here by the local one) the verdict shows.
            PlayerController zoe = LycansGame.AddPlayer("Zoé", Runner.AddPlayer());
            SendList(zoe, "lycans.core");
            Game.Run("frames 3");
            int mark = Game.Mark;
            // The host's verdict for the refused player is replayed as if it arrived at the local
            // machine.
            Replay(Sent("core.modverdict", sent), P("1"));
            Game.Run("frames 1");
            Assert.True(Game.Logged(mark, "[VersionGate] Refusé par l'hôte : Lycans Core 1.0.11"));
            Assert.Contains("CONNECTION REFUSED BY THE HOST", GUI.Shown);
            // The OK click and 160 frames let the refusal notice close.
            Game.Run("click OK", "frames 160");
            Runner.Despawn(zoe.Object);
            Assert.DoesNotContain("CONNECTION REFUSED BY THE HOST", GUI.Shown);
        }

        [Fact]
        public void StateStepsWrapTheGamesEntry()
        {
            Round();
            Seen.Clear();
            With("meeting", "state Meeting");
            // The cancelled meeting leaves voting off.
            Assert.False(Gm.CanVote);
            Game.Run("state Play", "state Meeting");
            // The normal entry after it enables voting, and the After step has recorded two
            // meeting entries.
            Assert.True(Gm.CanVote && Seen.Count(s => s == "meeting") == 2);
        }

        [Fact]
        public void RoundStartDealsRolesAndSetsTheWorldUp()
        {
            Game.Run("state Pregame");
            Gm.WolvesCount = 2;
            P("Bruno").Hunger = 1f;
            // The finally block puts the usual single wolf back even if the start fails.
            try { Game.Run("state Play"); } finally { Gm.WolvesCount = 1; }
            Assert.Equal("Villager Villager Wolf Wolf Hunter Alchemist", string.Join(" ", LycansGame.Players.Select(p => p.Role).OrderBy(r => r)));
            // Every player starts free to move with hunger at the maximum, including the one set
            // to 1 before the start.
            Assert.True(Gm.IsStarted && LycansGame.Players.All(p => p.CanMove && p.Hunger > Gm.MaxHunger - 0.1f));
            // The player lands at a fixed point 5 m from the origin (2.5, 0, 4.33).
            Assert.True(Vector3.Distance(new Vector3(2.5f, 0f, 4.33f), P("Bruno").transform.position) < 0.01f);
            Assert.True(All<Loot>().All(l => l.Available) && All<Item>().Any(i => i.Owner == Fusion.PlayerRef.None));
            Assert.True(Gm.gameUI.GameMenuShown && Gm.gameUI.Role == P("1").Role && !Gm.previewCamera.gameObject.activeSelf);
            Gm.BattleRoyale = true;
            try { Game.Round(); } finally { Gm.BattleRoyale = false; }
            // In battle-royale mode every player is a hunter.
            Assert.True(LycansGame.Players.All(p => p.Role == Role.Hunter));
        }

        [Fact]
        public void InteractStepsMayTakeThePress()
        {
            Round();
            Seen.Clear();
            // The step takes the press, so the loot stays available.
            With("interact", "interact Alice Loot 3");
            Assert.True(GameObject.Find("Loot 3").GetComponent<Loot>().Available);
            Game.Run("interact Alice Loot 3");
            Assert.False(GameObject.Find("Loot 3").GetComponent<Loot>().Available);
            // The After step runs on both presses, including the one the Before step handled.
            Assert.Equal(2, Seen.Count(s => s == "interact"));
        }

        [Fact]
        public void AimRayReachesByPhaseAndStepsMayOfferObjects()
        {
            Round();
            PlayerController alice = P("1");
            Transform eye = alice.LocalCameraHandler.LocalCamera.transform;
            GameObject thing = GameObject.CreatePrimitive(PrimitiveType.Cube), other = new GameObject("other");
            PlayerInteract rays = eye.GetComponent<PlayerInteract>();
            LayerMask mask = rays.layerMask, gunMask = rays.gunLayerMask;
            thing.layer = 30;
            // Both rays see only layer 30, so nothing else in the scene can be hit; the masks are
            // put back in the finally block.
            rays.layerMask = rays.gunLayerMask = 1 << 30; // the rays see only the test's object
            GameObject At(float distance, params string[] commands)
            {
                thing.transform.position = eye.position + eye.forward * distance;
                Game.Run(commands);
                return alice._targetObject;
            }
            try
            {
                Assert.Null(At(8f, "frames 1"));
                // At 8 m, the interact ray finds nothing while the gun ray still hits the object.
                Assert.Same(thing, alice._gunTargetObject);
                _offered = thing;
                _swap = other;
                // When offered the object, the step swaps in the other one, so the target becomes
                // the swapped object.
                Assert.Same(other, At(8f, "frames 1"));
                Assert.Null(At(2f, "state Pregame"));
                // At 15 m in play the object is out of reach; a reach of 20 then brings it in.
                Assert.Null(At(15f, "state Play"));
                _reach = 20f;
                Assert.Same(other, At(15f, "frames 1"));
            }
            finally
            {
                _offered = _swap = null;
                _reach = 0f;
                rays.layerMask = mask;
                rays.gunLayerMask = gunMask;
                UnityEngine.Object.Destroy(thing);
                UnityEngine.Object.Destroy(other);
            }
        }

        [Fact]
        public void AimingAtAPlayerShowsNameKillOrVote()
        {
            Round();
            PlayerController alice = P("1"), bruno = P("Bruno");
            GameUI ui = Gm.gameUI;
            bruno.PlayerEffectManager.Invisible = true;
            alice.UpdateRayCast(bruno.gameObject, 1f);
            bruno.PlayerEffectManager.Invisible = false;
            // An invisible player is shown as "???".
            Assert.Equal("???", ui.Username);
            alice.Role = Role.Wolf;
            // Rpc_TransformWolf is called twice, switching to the wolf form and then back.
            alice.Rpc_TransformWolf();
            alice.UpdateRayCast(bruno.gameObject, 1f);
            Assert.Equal("Bruno UI_KILL", ui.Username + " " + ui.Interaction);
            alice.Rpc_TransformWolf();
            Game.Run("state Meeting");
            alice.UpdateRayCast(P("Chloé").gameObject, 3f);
            // At 3 m in a meeting the other player is not taken, so the earlier target and a vote
            // prompt remain.
            Assert.Equal("Bruno UI_VOTE_FOR", ui.Username + " " + ui.Interaction);
            _reach = 5f;
            // A reach of 5 makes the player at 3 m the target.
            alice.UpdateRayCast(P("Chloé").gameObject, 3f);
            _reach = 0f;
            Assert.Equal("Chloé", ui.Username);
        }

        [Fact]
        public void CanMoveStepsDecideBeforeTheGame()
        {
            Round();
            _player = P("Bruno");
            var seen = new List<bool>();
            foreach (CanMoveDecision decision in new[] { CanMoveDecision.Deny, CanMoveDecision.Allow, CanMoveDecision.NoOpinion })
            {
                _canMove = decision;
                // Each decision is paired with the opposite game flag: Deny wins over true, Allow
                // wins over false, and NoOpinion leaves the game's false.
                _player.CanMove = decision == CanMoveDecision.Deny;
                seen.Add(_player.IsCanMove());
            }
            _player.CanMove = true;
            _player = null;
            Assert.Equal(new[] { false, true, false }, seen);
        }

        [Fact]
        public void MovementStepsChangeTheInputAndSeeTeleports()
        {
            Round();
            Seen.Clear();
            Gm.TeleportAllPlayers();
            Game.Run("frames 1");
            _player = P("Bruno");
            Vector3 start = _player.transform.position;
            Game.Run("frames 5");
            _player.PlayerEffectManager.BonusSpeed = true;
            Game.Run("frames 1");
            _player.PlayerEffectManager.BonusSpeed = false;
            _player = null;
            // Walking speed records as 20 (2.0) and bonus speed as 35 (3.5); Distinct keeps the
            // first order they appeared in.
            Assert.Equal(new[] { "tp Bruno", "speed×10 20", "speed×10 35" }, Seen.Where(s => s == "tp Bruno" || s.StartsWith("speed")).Distinct());
            Assert.NotEqual(start, P("Bruno").transform.position);
        }

        [Fact]
        public void LootStepsMayReplaceValuesOrCancel()
        {
            Round();
            Gm.Score = 0;
            With("score", "interact Alice Loot 4");
            // The cancelled loot stays available, while the first one is taken.
            With("noloot", "interact Alice Loot 5");
            Assert.Equal(0, Gm.Score);
            Assert.Equal("False True", GameObject.Find("Loot 4").GetComponent<Loot>().Available + " " + GameObject.Find("Loot 5").GetComponent<Loot>().Available);
        }

        [Fact]
        public void EndVoteWeighsVotesAndTheHuntGoesOn()
        {
            Round();
            _player = P("Alice");
            // The weighted vote counts ten, outweighing two votes for each of the other
            // candidates, so the weighted pick dies.
            try { Game.Run("state Meeting", "vote Alice Bruno", "vote Chloé David", "vote Emma David", "vote Bruno skip", "vote David Chloé", "vote Félix Chloé"); }
            finally { _player = null; }
            Assert.True(P("Bruno").IsDead && !P("David").IsDead && !P("Chloé").IsDead);
            // Sixty frames after the vote, play resumes.
            Game.Run("frames 60");
            Assert.Equal(GameState.EGameState.Play, GameManager.LocalGameState);
        }

        [Fact]
        public void VictoryStepsDecideTheEnd()
        {
            Round();
            // Continue keeps the game going even after the only wolf is killed.
            _victory = VictoryDecision.Continue;
            Game.Run("kill Félix");
            bool finished = Gm.IsFinished;
            // Wolves ends the game with a wolf win on the next death.
            _victory = VictoryDecision.Wolves;
            Game.Run("kill Emma");
            _victory = VictoryDecision.NoOpinion;
            Assert.True(!finished && Gm.IsFinished && Gm.WolfWin);
            Round();
            Gm.Score = Gm.MaxScore;
            // With no opinion, the game's own rule applies: reaching the maximum score ends the
            // game with a villager win.
            Assert.True(Gm.IsFinished && !Gm.WolfWin);
        }

        [Fact]
        public void AdminMenuMovesTheGame()
        {
            GameManager.LightingManager.TimeOfDay = 10f;
            Round();
            Game.Admin("Faire tomber la nuit");
            // The night starts at 18 h.
            Assert.InRange(GameManager.LightingManager.TimeOfDay, 18f, 18.1f);
            Game.Admin("Faire venir l'aube (puis meeting)");
            Game.Run("frames 160");
            Assert.Equal(GameState.EGameState.Meeting, GameManager.LocalGameState);
            Game.Admin("Terminer le vote");
            Game.Run("frames 60");
            Assert.Equal(GameState.EGameState.Play, GameManager.LocalGameState);
            Game.Admin("Victoire des loups");
            // A forced victory also closes the admin panel.
            Assert.True(Gm.IsFinished && Gm.WolfWin && !CursorControl.AnyPanelOpen);
        }

        [Fact]
        public void LightingStepsFollowNightAndDay()
        {
            GameManager.LightingManager.TimeOfDay = 8f;
            Game.Run("state Pregame");
            UnityEngine.Rendering.AmbientMode ambient = RenderSettings.ambientMode;
            Seen.Clear();
            GameManager.LightingManager.TimeOfDay = 20f;
            With("flat", "frames 2");
            // The step forces flat ambient light while it is night.
            Assert.Equal(UnityEngine.Rendering.AmbientMode.Flat, RenderSettings.ambientMode);
            GameManager.LightingManager.TimeOfDay = 8f;
            With("flat", "frames 2");
            Assert.Equal(new[] { "night", "day" }, Seen.Where(s => s == "night" || s == "day"));
            // At day the previous ambient mode comes back, and each change was reported once.
            Assert.Equal(ambient, RenderSettings.ambientMode);
        }

        [Fact]
        public void RoundHidesGameAndModItemsAndBullets()
        {
            Item[] Lying() => All<Item>().Where(i => i.Owner == Fusion.PlayerRef.None).ToArray();
            Gm.ItemsSpawnRate = 1;
            Game.Round();
            // A spawn rate of 1 leaves 8 unowned items, 3 of them bullets.
            Assert.Equal("3 8", Lying().Count(i => i is BulletItem) + " " + Lying().Length);
            With("noitems", "state Pregame", "state Play");
            Gm.ItemsSpawnRate = 2;
            // Cancelling SpawnRandomItems leaves no item on the ground, and the usual rate is put
            // back first.
            Assert.Empty(Lying());
        }

        [Fact]
        public void ModItemsSpawnFromTheirNetworkPrefab()
        {
            Item item = CustomItems.Spawn("SpatulaItem", new Vector3(1f, 0f, 2f), Quaternion.identity);
            using var md5 = System.Security.Cryptography.MD5.Create();
            // The prefab's network id is the MD5 of "lycans.item." followed by the item name, read
            // as a Guid.
            Guid guid = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("lycans.item.SpatulaItem")));
            Assert.Equal(guid + " (1.00, 0.00, 2.00)", item.Object.NetworkGuid + " " + item.transform.position);
            Runner.Despawn(item.Object);
            // An unknown name spawns nothing and returns null.
            Assert.Null(CustomItems.Spawn("inconnu", Vector3.zero, Quaternion.identity));
        }

        [Fact]
        public void PotionsDrawModEffectsFirstAndAlchemistsAlwaysGetAGoodOne()
        {
            // Only this test's mod effect is on.
            SortedDictionary<string, object[]> effects = CustomEffects.Definitions();
            var saved = new Dictionary<string, object[]>(effects);
            // Only the test effect is enabled; the definitions are copied first so the finally
            // block can restore every one.
            foreach (var kv in saved) effects[kv.Key] = new[] { kv.Value[0], (Func<bool>)(() => kv.Key == "CoreEffect"), kv.Value[2], kv.Value[3] };
            try
            {
                Gm.PotionsCount = 2;
                Round();
                // Two potions yield one positive and one negative effect, and the negative one is
                // the mod effect.
                Assert.Equal(new[] { Effect.EffectType.Positive, Effect.EffectType.Negative }, Gm._potionEffects.Select(e => e.GetEffectType()).OrderBy(t => t));
                Assert.Contains(Gm._potionEffects, e => e is CoreEffect);
                Gm.PotionsCount = 1;
                Game.Round();
                Potion potion = Assert.IsType<Potion>(LycansGame.Players.Single(p => p.Role == Role.Alchemist).Item);
                // A single potion handed to the alchemist is always a positive one.
                Assert.Equal(Effect.EffectType.Positive, EffectManager.GetEffect(potion.EffectIndex).GetEffectType());
            }
            finally { foreach (var kv in saved) effects[kv.Key] = kv.Value; Gm.PotionsCount = 3; }
        }

        [Fact]
        public void ModEffectsApplyOnceAndDropsShowForTheAlchemist()
        {
            Game.Run("state End");
            // No alchemist is drawn this round; the count goes back to 1 after the round starts.
            Gm.AlchemistsCount = 0;
            Round();
            Gm.AlchemistsCount = 1;
            PlayerController bruno = P("Bruno");
            CustomEffects.Apply("CoreEffect", bruno, 2f);
            Assert.Single(All<CoreEffect>(), e => e.EffectPlayer == bruno.Ref);
            Seen.Clear();
            int index = EffectManager.GetEffectIndex(EffectManager.GetEffects().First(e => e is CoreEffect));
            Runner.Spawn(Gm.potionPrefab, null, null, null, (r, o) => o.GetComponent<Potion>().Init(0, index)).Rpc_ClaimItem(bruno.Ref);
            bruno.UseItem();
            // Drinking runs the apply callback once, on the server side.
            Assert.Equal(new[] { "drink Bruno True" }, Seen);
            // Drinking adds a second effect next to the one applied directly.
            Assert.Equal(2, All<CoreEffect>().Length);

            Assert.False(Gm.gameUI.AlchemistEffectsShown);
            P("1").Role = Role.Alchemist;
            Game.Run("frames 1");
            // Making the local player an alchemist shows the effects list with 3 entries.
            Assert.True(Gm.gameUI.AlchemistEffectsShown && Gm.gameUI.AlchemistEffects.Count == 3);
            Game.Run("state End");
            Assert.False(Gm.gameUI.AlchemistEffectsShown);
        }

        [Fact]
        public void ScaleMovesToTheRulesSizeAndBack()
        {
            Round();
            _player = P("Bruno");
            Transform bruno = _player.transform, chloe = P("Chloé").transform;
            Vector3 brunos = bruno.localScale, chloes = chloe.localScale;
            _size = 2f;
            _offered = chloe.gameObject;
            Game.Run("frames 10");
            // After ten frames, a size of 2 has only reached 1.3 of the original, so this scale
            // moves gradually.
            Assert.Equal(1.3f, bruno.localScale.x / brunos.x, 2);
            // The factor registered with true has already reached exactly half.
            Assert.Equal(chloes * 0.5f, chloe.localScale);
            _size = 1f;
            _offered = null;
            _player = null;
            // Thirty frames bring both players back to their original scale.
            Game.Run("frames 30");
            Assert.Equal(brunos + " " + chloes, bruno.localScale + " " + chloe.localScale);
        }

        [Fact]
        public void AnimationsGoThroughTheHostAndHoldPlayers()
        {
            Round();
            PlayerController bruno = P("Bruno");
            Seen.Clear();
            CustomAnimations.Play(bruno, "praying");
            Game.Run("frames 3");
            // While an animation plays, the player is held in place.
            Assert.False(bruno.IsCanMove());
            Assert.Contains("pose Bruno", Seen);
            CustomAnimations.Stop(bruno);
            Game.Run("frames 1");
            Assert.True(bruno.IsCanMove());
            // A client asks twice in a row: the host starts it once.
            int sent = Runner.SentRpcs.Count;
            Runner.AsClient = true;
            CustomAnimations.Play(P("1"), "punching");
            CustomAnimations.Play(P("1"), "punching");
            Runner.AsClient = false;
            Replay(Sent("core.anim.request", sent), P("1"));
            // The client's two requests reach the host, which sends a single start.
            Assert.Single(Sent("core.anim.start", sent));
        }
    }
}
