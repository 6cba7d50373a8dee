/*
 * Tests for the Necromancer role, run against the simulated game that each test restarts in its
 * constructor. Small helpers build the states the tests need, one on top of the other: Round gives
 * a round with the other roles turned off, Designate makes Alice the Necromancer with Bruno inside
 * her circle, and Hunt has Alice sacrifice Bruno and waits out the cinematic. Every assertion
 * reads the shared NecroState found on the network carrier, so its Phase, Circle, BeastHp and
 * BloodUntil values are the ground truth. Tests that change a config entry put its default back in
 * a finally block, because settings last from one test to the next.
 */
using System.Linq;
using LycansMod.Necromancer;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class NecromancerTests
    {
        public NecromancerTests() => Game.Start();

        /// <summary>
        /// The mod's networked state; every helper and test reads it fresh through this property,
        /// so a new round is always seen.
        /// </summary>
        private static NecroState S => ModNetworkHub.Carrier.GetComponent<NecroState>();
        private static PlayerController A => Game.Player("Alice");
        private static PlayerController B => Game.Player("Bruno");
        private static PlayerController C => Game.Player("Chloé");
        private static float Now => LycansGame.Runner.SimulationTime;
        /// <summary>
        /// Living players other than Alice and Bruno; the hunt tests use Others[0] and Others[1] as
        /// victims and attackers.
        /// </summary>
        private static PlayerController[] Others => LycansGame.Players.Where(p => p != A && p != B && !p.IsDead).ToArray();

        private static void Put(PlayerController p, Vector3 at)
        {
            // Moves a player through the movement handler's teleport data and then runs two frames
            // so the move is applied before the caller reads positions.
            p.CharacterMovementHandler.TeleportData = new NetworkTeleportData(at, p.transform.rotation, false);
            Game.Run("frames 2");
        }

        /// <summary>A round with the other roles unticked by the host, so that plain villagers are left.</summary>
        private static void Round()
        {
            // Only sections that name a role, can be toggled and are enabled at the moment are
            // collected, so the finally block turns back on exactly the roles it turned off.
            var others = ModConfigRegistry.Sections.Where(s => s.RoleKey != "Necromancer" && s.SetEnabled != null && s.RoleKey != null && s.GetEnabled()).ToList();
            others.ForEach(s => s.SetEnabled(false));
            try { Game.Round(); }
            finally { others.ForEach(s => s.SetEnabled(true)); }
        }

        private static void Admin(string label) => Game.Run("key F10", "click " + label, "key F10");

        /// <summary>A round where Alice (local) is designated by the admin tab and Bruno stands in her circle.</summary>
        private static void Designate()
        {
            Round();
            Admin("Me désigner (cercle à mes pieds)");
            // Places Bruno 0.5 m from the circle centre, on the side facing Alice, so he stands
            // inside the circle.
            Put(B, S.Circle + (A.transform.position - S.Circle).normalized * 0.5f);
        }

        /// <summary>The hunt (phase 2): Alice sacrificed Bruno and the cinematic is over. Kept while it lasts.</summary>
        private static void Hunt()
        {
            // Reuses a hunt that is still running if Alice and Bruno are the pair, more than 40 s
            // of blood thirst remain and at least two other players are alive, so the tests that
            // need Others[0] and Others[1] still find them.
            if (S.Phase == 2 && S.Necro == A.Index && S.Beast == B.Index && S.BloodUntil - Now > 40f && Others.Length > 1) return;
            Designate();
            // 1060 frames is enough to finish the cinematic: the cinematic test reaches phase 2
            // after 5 + 1055 frames.
            Game.Run("interact Alice Bruno", "frames 1060");
        }

        /// <summary>Metres a second of a player holding forward (his machine's input).</summary>
        private static float Pace(PlayerController p)
        {
            Vector3 from = p.transform.position;
            // Pushes forward input straight into the runner for that player's ref, bypassing the
            // keyboard, and clears it after 50 frames; callers only compare two such distances, so
            // the frame timing cancels out.
            LycansGame.Runner.SetInput(p.Ref, new NetworkInputData { movementInput = Vector2.up, aimForwardVector = Vector3.forward });
            Game.Run("frames 50");
            LycansGame.Runner.SetInput(p.Ref, new NetworkInputData());
            return Vector3.Distance(from, p.transform.position);
        }

        [Fact]
        public void RoundStartPicksAVillagerCircleAndSpawnAndPregameResets()
        {
            Round();
            PlayerController necro = PlayerLookup.ByIndex(S.Necro);
            Assert.Equal(1, S.Phase);
            Assert.Equal(PlayerController.PlayerRole.Villager, necro.Role);
            Assert.Equal(ExtendedRole.Necromancer, ExtendedRoles.Get(necro));
            Vector3 c = S.Circle;
            // The circle must sit at the x/z of a loot or item-spawner position; the y value is
            // not compared.
            Assert.Contains(Object.FindObjectsOfType<Loot>().Select(l => l.transform.position)
                .Concat(Object.FindObjectsOfType<ItemSpawner>().Select(s => s.transform.position)), p => p.x == c.x && p.z == c.z);
            // The Necromancer must stand exactly on the teleporter closest to the circle, and no
            // other player may stand within 0.5 m of him.
            Teleporter spawn = Object.FindObjectsOfType<Teleporter>().OrderBy(t => Vector3.Distance(t.transform.position, c)).First();
            Assert.Equal(spawn.transform.position, necro.transform.position);
            Assert.DoesNotContain(LycansGame.Players, p => p != necro && Vector3.Distance(p.transform.position, necro.transform.position) < 0.5f);

            // Going back to Pregame must reset the phase to 0 and make the chosen player a plain
            // villager again.
            Game.Run("state Pregame");
            Assert.Equal(0, S.Phase);
            Assert.Equal(ExtendedRole.Villager, ExtendedRoles.Get(necro));

            var chance = Game.Config<int>("lycans.necromancer", "Général", "Chance");
            chance.Value = 0;
            // With Chance at 0 no Necromancer is chosen, so the phase stays 0; the finally block
            // puts the chance back to 100.
            try { Round(); Assert.Equal(0, S.Phase); }
            finally { chance.Value = 100; }
        }

        [Fact]
        public void TheCircleAndTheIntroAreForTheNecromancer()
        {
            Round();
            Game.Run("frames 2");
            // The circle object is active only when the local Alice is the Necromancer; the null
            // check covers rounds where it was never created.
            Assert.Equal(S.Necro == A.Index, GameObject.Find("NecroCircle")?.activeSelf == true);
            Game.Run("state Pregame");
            Admin("Me désigner (cercle à mes pieds)");
            Assert.True(GameObject.Find("NecroCircle").activeSelf);
            Assert.Contains(GUI.Shown, t => t.StartsWith("You are the Necromancer"));
        }

        [Fact]
        public void SacrificeInTheCircleRaisesTheBeastAndARefusalSaysWhy()
        {
            Designate();
            Vector3 inCircle = B.transform.position;
            // Moves Bruno 2 m beyond Alice, away from the circle, so the first sacrifice must fail
            // and leave phase 1.
            Put(B, A.transform.position + (A.transform.position - S.Circle).normalized * 2f);
            int mark = Game.Mark;
            Game.Run("interact Alice Bruno");
            Assert.Equal(1, S.Phase);
            // A refusal has to appear twice: as a log line naming the victim and as an on-screen
            // message giving the reason.
            Assert.True(Game.Logged(mark, "Sacrifice impossible sur Bruno : la victime doit être dans le cercle"));
            Assert.Contains(GUI.Shown, t => t.Contains("Sacrifice impossible : la victime doit être dans le cercle"));

            Put(B, inCircle);
            Game.Run("interact Alice Bruno");
            // A successful sacrifice goes to phase 5 (the cinematic): Bruno becomes the Beast with
            // 200 HP and no item, night begins, and the event lock is held under "necromancer".
            Assert.Equal(5, S.Phase);
            Assert.Equal(ExtendedRole.Beast, ExtendedRoles.Get(B));
            Assert.Equal(200, S.BeastHp);
            Assert.Null(B.Item);
            Assert.True(GameManager.LightingManager.IsNight);
            Assert.Equal("necromancer", EventLock.OtherActive("test"));
        }

        [Fact]
        public void TheFirstMeetingBreaksThePact()
        {
            Round();
            Game.Run("state Meeting");
            // A meeting while the pact is still in phase 1 moves it to phase 3.
            Assert.Equal(3, S.Phase);
        }

        [Fact]
        public void TheCinematicFreezesItsWatchersThenTheHuntBegins()
        {
            Designate();
            Game.Run("interact Alice Bruno", "frames 5");
            // Five frames into the cinematic, Alice (a watcher) is frozen while Chloé can still
            // move.
            Assert.False(A.IsCanMove());
            Assert.True(C.IsCanMove());
            Assert.NotNull(GameObject.Find("NecroCinematic"));
            Game.Run("frames 1055");
            Assert.Equal(2, S.Phase);
            // When the hunt starts (phase 2), Bruno is within 0.2 m of the circle centre and the
            // hunt banner is on screen.
            Assert.True(Vector3.Distance(B.transform.position, S.Circle) < 0.2f);
            Assert.Contains("NOURRIS TA BÊTE", GUI.Shown);
        }

        [Fact]
        public void OthersSeeTheBeastRigInsteadOfItsBody()
        {
            Hunt();
            Transform rig = B.transform.Find("NecroBeast");
            // The beast rig is scaled three times and Bruno's own villager mesh is hidden.
            Assert.Equal(Vector3.one * 3f, rig.localScale);
            Assert.False(B.villagerMeshRenderer.enabled);
        }

        [Fact]
        public void TheBeastDevoursTheLivingAndEatsCorpsesButTakesNoLoot()
        {
            Hunt();
            PlayerController prey = Others[0];
            Put(prey, B.transform.position + Vector3.right * 2f);
            Put(A, B.transform.position + Vector3.left * 2f);
            // A kill request aimed at Alice is refused, so the Beast can never kill its own
            // Necromancer.
            ActionRequests.Request("necro.beastkill", B, A.Index);
            Assert.False(A.IsDead);
            ActionRequests.Request("necro.beastkill", B, prey.Index);
            Assert.True(prey.IsDead);
            float blood = S.BloodUntil;
            // Three meals on the corpse, 80 frames apart, must add 30 s in total to the
            // blood-thirst deadline.
            for (int i = 0; i < 3; i++) { Game.Run("frames 80"); ActionRequests.Request("necro.eat", B, prey.Index); }
            Assert.Equal(blood + 30f, S.BloodUntil, 1);

            Loot loot = Object.FindObjectsOfType<Loot>().First(l => l.Available);
            Put(B, loot.transform.position + Vector3.back);
            // Interacting with available loot must leave it available, because the Beast picks
            // nothing up.
            Game.Run("interact Bruno " + loot.name);
            Assert.True(loot.Available);
        }

        [Fact]
        public void TheBeastTakesHitsSlowsWhenHurtAndFallsAtZero()
        {
            Hunt();
            PlayerController[] o = Others;
            Put(o[1], B.transform.position + Vector3.right * 2f);
            int hp = S.BeastHp;
            B.Rpc_Damage(o[0].Ref);
            ActionRequests.Request("necro.punch", o[1], B.Index);
            Game.Run("kill Bruno " + o[1].PlayerData.Username);
            // The damage RPC, the punch from o[1] standing 2 m away and the kill command together
            // must take exactly 77 HP off, and the Beast must not die.
            Assert.Equal(hp - 77, S.BeastHp);
            Assert.False(B.IsDead);

            // The speed factor follows HP bands: for example 123 HP falls in the ≤133 band, so the
            // expected ratio is 0.85 × 0.9 = 0.765, and a smoke hit lowers it to 0.765 × 0.6 =
            // 0.459.
            float pace = Pace(o[0]), factor = S.BeastHp <= 66 ? 0.8f : S.BeastHp <= 133 ? 0.9f : 1f;
            Assert.Equal(0.85f * factor, Pace(B) / pace, 0.01);
            // Spawns a smoke item owned by o[1] at the Beast and triggers it, so the extra 0.6
            // slow comes from being caught in the smoke.
            var smoke = LycansGame.Runner.Spawn(GameManager.Instance.spawnableItemPrefabs.OfType<SmokeItem>().First(), B.transform.position);
            smoke.Owner = o[1].Ref;
            smoke.ItemTriggered();
            smoke.DestroyItem();
            Assert.Equal(0.85f * factor * 0.6f, Pace(B) / pace, 0.01);

            // Keeps hitting the Beast until it dies; its death must move the state to phase 4.
            while (!B.IsDead) { B.Rpc_Damage(o[0].Ref); Game.Run("frames 20"); }
            Assert.Equal(4, S.Phase);
        }

        [Fact]
        public void KillsOfThePairFeedItAndItsDeathsFollow()
        {
            Hunt();
            B.Rpc_Damage(Others[0].Ref);
            int hp = S.BeastHp;
            Game.Run("kill " + Others[0].PlayerData.Username + " Alice");
            // A kill by the Necromancer heals the Beast by 67 HP, capped at 200, and sets the
            // blood deadline to 90 s from now.
            Assert.Equal(Mathf.Min(200, hp + 67), S.BeastHp);
            Assert.InRange(S.BloodUntil, Now + 89.9f, Now + 90.1f);

            // When Alice dies, Bruno dies with her.
            Game.Run("kill Alice");
            Assert.True(B.IsDead);
            Assert.Equal(4, S.Phase);

            var seconds = Game.Config<int>("lycans.necromancer", "Soif de sang", "Secondes");
            // With only 20 s of blood thirst and no kills, 1010 frames after the hunt starts both
            // of the pair are dead.
            seconds.Value = 20;
            try
            {
                Hunt();
                Game.Run("frames 1010");
                Assert.True(A.IsDead && B.IsDead);
            }
            finally { seconds.Value = 90; }
        }

        [Fact]
        public void TheKnifeStabsFliesSlowsAndComesBack()
        {
            Hunt();
            PlayerController[] o = Others;
            // Moves every player after the first two far away, each to a different spot, so none
            // of them is in the way of the stab or the throw.
            foreach (PlayerController p in o.Skip(2)) Put(p, new Vector3(-20f - p.Index, 0f, -20f));
            Put(A, new Vector3(0f, 0f, 4f));
            // Alice faces along +z before the stab so that the throw goes in a direction the test
            // knows.
            Game.Run("look 0 0", "frames 2");
            Put(o[0], A.transform.position + Vector3.right * 2f);
            Game.Run("interact Alice " + o[0].PlayerData.Username);
            Assert.True(o[0].IsDead);

            o[1].Hunger = GameManager.Instance.MaxHunger;
            float hunger = o[1].Hunger;
            Game.Run("key F");
            // Puts o[1] 4 m along the knife's path and 1 m below it, so the flying knife passes
            // through him within 20 frames.
            Put(o[1], S.KnifePos + S.KnifeDir * 4f + Vector3.down);
            Game.Run("frames 20");
            // A hit leaves the knife in state 2, slows o[1] and lowers his hunger from the maximum
            // it was set to.
            Assert.Equal(2, S.Knife);
            Assert.True(S.SlowUntil(o[1].Index) > Now);
            Assert.True(o[1].Hunger < hunger);
            // Walking onto the knife's position picks it up again, which puts the state back to 0.
            Put(A, S.KnifePos);
            Game.Run("frames 2");
            Assert.Equal(0, S.Knife);

            var back = Game.Config<int>("lycans.necromancer", "Couteau", "RetourSecondes");
            back.Value = 3;
            try
            {
                // o[1] is lifted 50 m away so the second throw hits nobody; the knife is still
                // away after 5 frames and comes back by itself within 160 more frames, given a 3 s
                // return time.
                Put(o[1], A.transform.position + Vector3.up * 50f);
                Game.Run("frames 40", "key F", "frames 5");
                Assert.NotEqual(0, S.Knife);
                Game.Run("frames 160");
                Assert.Equal(0, S.Knife);
            }
            finally { back.Value = 15; }
        }

        [Fact]
        public void TheBeastStaysAMonsterTrapsHoldItAndThePairHearEachOther()
        {
            Hunt();
            B.Role = PlayerController.PlayerRole.Wolf;
            B.Rpc_TransformWolf();
            // Setting the Wolf role and asking for the wolf transform still leaves IsWolf false
            // while Bruno is the Beast.
            Assert.False(B.IsWolf);

            Trap trap = LycansGame.Runner.Spawn(GameManager.Instance.spawnableItemPrefabs.OfType<TrapItem>().First().trapPrefab, B.transform.position);
            trap.OnTriggerEnter(B.GetComponent<Collider>());
            // A trap stepped on by the Beast holds it for 20 s; a null remaining time counts as 0
            // and fails the check.
            Assert.Equal(20f, trap.TrappedTimer.RemainingTime(LycansGame.Runner) ?? 0f, 0);

            AudioManager.PlayAndFollow("FOOTSTEP_1", B.transform, AudioManager.MixerTarget.SFX, 10f, 1f);
            // A footstep played on the Beast gets a child source whose name starts with NC_STEP_.
            Assert.Contains(B.GetComponentsInChildren<AudioSource>(), a => a.name.StartsWith("NC_STEP_"));
            Game.Run("frames 2");
            // The Beast's voice source is made fully 2D (spatialBlend 0), so the pair hear each
            // other at any distance.
            Assert.Equal(0f, B.GetComponentInChildren<VoiceSpeaker>().GetComponent<AudioSource>().spatialBlend);
            float clock = GameManager.LightingManager.TimeOfDay;
            Game.Run("frames 50");
            // The time of day must not move over 50 frames during the hunt.
            Assert.Equal(clock, GameManager.LightingManager.TimeOfDay);
        }

        [Fact]
        public void OnlyThePairLeftWinsTheGame()
        {
            Hunt();
            // Killing every other living player ends the game, and the solo winners are Alice then
            // Bruno.
            foreach (PlayerController p in Others) Game.Run("kill " + p.PlayerData.Username);
            Assert.Equal(GameState.EGameState.End, GameManager.LocalGameState);
            Assert.Equal(new[] { A.Index, B.Index }, Achievements.SoloWinners);
        }

        [Fact]
        public void TheHudShowsTheBeastBloodAndRoleAndItsPresence()
        {
            Hunt();
            // Alice stands 3 m from the Beast for 30 frames so that the presence embers have time
            // to start.
            Put(A, B.transform.position + Vector3.right * 3f);
            Game.Run("frames 30");
            Assert.Contains("LA BÊTE", GUI.Shown);
            // The HP line has the form "<hp> / 200".
            Assert.Contains(S.BeastHp + " / 200", GUI.Shown);
            Assert.Contains(GUI.Shown, t => t.StartsWith("Soif de sang :"));
            Assert.Contains(GUI.Shown, t => t.StartsWith("[Clic] poignarder"));
            Assert.True(GameObject.Find("BeastPresenceEmbers").GetComponent<ParticleSystem>().isPlaying);
        }

        [Fact]
        public void AdminTabsDriveTheRitualAndATestBeast()
        {
            Hunt();
            float blood = S.BloodUntil;
            // Each admin click runs inside one F10 open/close pair; here the blood deadline must
            // move by exactly 60 s.
            Admin("Soif de sang : +60 s");
            Assert.Equal(blood + 60f, S.BloodUntil);
            Admin("SPAWN");
            Assert.NotNull(GameObject.Find("NecroAdminBeast"));
            Admin("DESPAWN");
            Game.Run("frames 1");
            // The test beast is gone only one frame after DESPAWN is clicked.
            Assert.Null(GameObject.Find("NecroAdminBeast"));
            // The kill button kills the real Beast and moves the state to phase 4, the same as a
            // death in play.
            Admin("Tuer la Bête");
            Assert.True(B.IsDead);
            Assert.Equal(4, S.Phase);
        }
    }
}
