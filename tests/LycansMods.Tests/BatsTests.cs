/*
 * Exercises the bat-swarm mod through the in-game harness. Each test starts the game and usually
 * runs inside Night, which forces a night with fixed swarm settings and restores them afterwards.
 * It then checks three things: the networked BatState on ModNetworkHub's carrier, the scene
 * objects the swarms build, and the achievement keys reported to the local player. Under places
 * chosen players at the first swarm's aim point and moves everyone else away, while Until polls
 * frame by frame. Settings and scene objects persist between tests, so every helper puts back what
 * it changes in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.BatsMod;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class BatsTests
    {
        /// <summary>
        /// Every test instance calls Game.Start first, so each test can rely on a running game
        /// whatever ran before it.
        /// </summary>
        public BatsTests() => Game.Start();

        /// <summary>
        /// Settings are looked up by section and key under the plug-in's Guid; the entries are
        /// live, so assigning Value changes the running mod at once.
        /// </summary>
        private static ConfigEntry<T> Cfg<T>(string section, string key) => Game.Config<T>(Plugin.Guid, section, key);
        /// <summary>
        /// Swarm state comes from the BatState on the shared network carrier; its indexed accessors
        /// (Position, Bats, Seed, Mode) take a swarm index from 0 to Count - 1.
        /// </summary>
        private static BatState State => ModNetworkHub.Carrier.GetComponent<BatState>();
        private static PlayerController Alice => Game.Player("1");
        private static PlayerController Bruno => Game.Player("2");
        /// <summary>
        /// Played clips are looked for as AudioSource children of the AudioManager.
        /// </summary>
        private static IEnumerable<AudioSource> Sounds() => AudioManager.Instance.GetComponentsInChildren<AudioSource>();
        /// <summary>
        /// The tests check the red channel of this Image's colour for the tint and its alpha for
        /// the fade.
        /// </summary>
        private static Color Veil => GameObject.Find("LycansBatVeil/Veil").GetComponent<UnityEngine.UI.Image>().color;

        /// <summary>A night of the hunt, the season not asked, that many swarms that neither swoop nor go berserk by
        /// themselves, at that impact; the settings come back after (no swarm then: the season is asked again).</summary>
        private static void Night(Action test, int impact = 1, int swarms = 1)
        {
            // Turning these three off means only the test itself triggers swoops or berserk, and
            // the season check does not block spawning.
            var flags = new[] { Cfg<bool>("Général", "SeulementHalloween"), Cfg<bool>("Nuées", "Piqués"), Cfg<bool>("Berserk", "Actif") };
            ConfigEntry<int> count = Cfg<int>("Nuées", "Nombre"), level = Cfg<int>("Impact", "Niveau");
            // The values are copied before any change, so the finally block can restore exactly
            // what the caller had.
            var saved = (flags.Select(f => f.Value).ToArray(), count.Value, level.Value);
            try
            {
                foreach (var flag in flags) flag.Value = false;
                (count.Value, level.Value) = (swarms, impact);
                // A round starts and the clock is set to 20, a night hour, as the first test
                // shows; two frames then let the host spawn the swarms.
                Game.Round();
                Game.Clock(20f);
                Game.Run("frames 2");
                test();
            }
            finally
            {
                // The flags are restored in the same index order they were saved in.
                for (int i = 0; i < flags.Length; i++) flags[i].Value = saved.Item1[i];
                (count.Value, level.Value) = (saved.Item2, saved.Item3);
                // Two frames let the mod react to the restored settings before the next test
                // begins.
                Game.Run("frames 2");
            }
        }

        /// <summary>These players stand right under the first swarm (at its aim point), the others out of its reach.</summary>
        private static void Under(params PlayerController[] players)
        {
            // Every player is first sent far off, 30 units apart by Index, so nobody is in reach
            // by accident; for example, index 2 lands at (5060, 0, 5000).
            foreach (PlayerController p in LycansGame.Players) p.transform.position = new Vector3(5000f + p.Index * 30f, 0f, 5000f);
            // The chosen players all share one spot 1.5 below swarm 0's position.
            foreach (PlayerController p in players) p.transform.position = State.Position(0) - Vector3.up * 1.5f;
        }

        private static bool Until(Func<bool> done)
        {
            // Runs at most 300 single frames and stops as soon as the condition holds; the last
            // call reports the outcome, so a timeout returns false instead of throwing.
            for (int i = 0; i < 300 && !done(); i++) Game.Run("frames 1");
            return done();
        }

        /// <summary>The bats' achievements reported to the local player meanwhile.</summary>
        private static List<string> Reported(params string[] commands) => Reported(() => Game.Run(commands));

        private static List<string> Reported(Action act)
        {
            // The current publisher is read from its AppDomain slot so it can be put back later;
            // the recorder keeps only keys starting with bats or berserk, in arrival order.
            var (old, got) = (AppDomain.CurrentDomain.GetData("lycans.achievements.apply") as Action<string, string, string, long>, new List<string>());
            Achievements.Publish((op, key, value, n) => { if (key.StartsWith("bats") || key.StartsWith("berserk")) got.Add(key); });
            // The old publisher comes back even if the action throws, so a failing test never
            // leaves the recorder installed.
            try { act(); } finally { Achievements.Publish(old); }
            return got;
        }

        [Fact]
        public void TheHostSendsItsSwarmsAtNightOrInItsWeathersOnly() => Night(() =>
        {
            Assert.Equal(3, State.Count);
            var loot = UnityEngine.Object.FindObjectsOfType<Loot>().Select(l => l.transform.position).ToList();
            // Each swarm must lie within 13 units of some Loot object and hold 6 bats; only x and
            // z are compared, so the swarm's height is ignored.
            for (int i = 0; i < 3; i++)
                Assert.Contains(loot, l => Vector2.Distance(new Vector2(l.x, l.z), new Vector2(State.Position(i).x, State.Position(i).z)) < 13f && State.Bats(i) == 6);
            // Clock 10 is daytime, so the host removes every swarm.
            Game.Clock(10f);
            Assert.Equal(0, State.Count);
            // Forcing weather 113 brings the swarms back by day within one frame, and Force(0) in
            // the finally block clears it for later tests.
            WeatherHooks.Force(113);
            try { Game.Run("frames 1"); Assert.Equal(3, State.Count); }
            finally { WeatherHooks.Force(0); }
            Game.Clock(20f);
            Assert.Equal(3, State.Count);
            Cfg<bool>("Général", "SeulementHalloween").Value = true; // no Halloween season here
            Game.Run("frames 1");
            Assert.Equal(0, State.Count);
        }, swarms: 3);

        [Fact]
        public void EveryPeerBuildsFlappingBatsFromTheSeedWithTheirFlutter() => Night(() =>
        {
            GameObject swarm = GameObject.Find("LycansBats");
            // Only children named Bat are counted.
            var bats = swarm.transform.Cast<Transform>().Where(t => t.name == "Bat").ToList();
            Assert.Equal(6, bats.Count);
            var skin = bats[0].GetComponent<SkinnedMeshRenderer>();
            Assert.Equal(("halloween_bat (skinned)", "halloween_bat", 3), (skin.sharedMesh.name, skin.sharedMaterial.name, skin.bones.Length));
            // Rebuilding System.Random from swarm 0's seed reproduces the first scale draw, 0.42 ×
            // (0.85 + r × 0.3), which ranges from 0.357 to 0.483. A match to 4 decimals shows that
            // the bats are derived from the seed.
            var rng = new System.Random(State.Seed(0));
            Assert.Equal(0.42f * (0.85f + (float)rng.NextDouble() * 0.3f), bats[0].localScale.x, 4);
            Assert.Equal(("BAT_FLUTTER", true), (swarm.GetComponent<AudioSource>().clip.name, swarm.GetComponent<AudioSource>().isPlaying));
            // The right wing's rotation is sampled, and three frames later it must differ, which
            // shows the wings animate.
            Quaternion wing = bats[0].Find("WingR").localRotation;
            Game.Run("frames 3");
            Assert.NotEqual(wing, bats[0].Find("WingR").localRotation);
        });

        [Fact]
        public void ADangerousSwoopClawsOnePlayerOnceForItsShareOfHunger() => Night(() =>
        {
            // Both players stand on one spot with equal hunger, so any gap between them comes from
            // the swoop alone.
            Under(Alice, Bruno);
            Alice.Hunger = Bruno.Hunger = 50f;
            Game.Admin("Piqué maintenant");
            Game.Run("frames 100");
            // A swoop is one blow: of the two standing together, one alone loses 8 % of 100.
            Assert.Equal(8f, Math.Abs(Alice.Hunger - Bruno.Hunger), 2);
            // Once the swoop has ended, swarm 0 must have left mode 1.
            Assert.NotEqual(1, State.Mode(0));
        }, impact: 2);

        [Fact]
        public void ABerserkSwarmTurnsRedAndClawsEachNearestInTurn() => Night(() =>
        {
            Under(Alice);
            // The second player stands 10 units to the side, off the aim point, yet is still
            // clawed later, as the final assertion shows.
            Bruno.transform.position = Alice.transform.position + Vector3.right * 10f;
            Alice.Hunger = Bruno.Hunger = 50f;
            Game.Admin("Berserk maintenant");
            Game.Run("frames 2");
            // Two frames are enough for the mode to switch to 2, the material to change to berserk
            // and the veil's red channel to read 0.25.
            Assert.Equal(2, State.Mode(0));
            Assert.Equal("halloween_bat (berserk)", GameObject.Find("LycansBats").GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.name);
            Assert.Equal(0.25f, Veil.r);
            Game.Run("frames 100");
            // 12 % each, once: after the one clawed it goes to the next nearest, and back no sooner than 3 s.
            Assert.InRange(50f - Alice.Hunger, 12f, 13f);
            Assert.InRange(50f - Bruno.Hunger, 12f, 13f);
        }, impact: 2);

        [Fact]
        public void ADangerousClawStarvesAVillagerButNeverAWolf() => Night(() =>
        {
            Under(Alice, Bruno);
            Bruno.Role = PlayerController.PlayerRole.Wolf;
            // Setting Role alone may not turn the player into a wolf, so the RPC is called only
            // while IsWolf is still false.
            if (!Bruno.IsWolf) Bruno.Rpc_TransformWolf();
            // Hunger of 0.5 is less than one claw's share, so a claw empties it.
            Alice.Hunger = Bruno.Hunger = 0.5f;
            Game.Admin("Berserk maintenant");
            Game.Run("frames 5");
            Assert.True(Alice.IsDead);
            Assert.False(Bruno.IsDead);
            Assert.InRange(Bruno.Hunger, 0.2f, 0.25f); // the floor, then the hunt's own hunger
        }, impact: 2);

        [Fact]
        public void TheVictimHearsTheClawAndSeesTheVeilOthersHearItAtHim() => Night(() =>
        {
            Under(Bruno);
            Game.Admin("Piqué maintenant");
            // Only the second player is under the swarm, so the attack clip is fully 3D
            // (spatialBlend 1) and placed 1.5 above that player.
            Assert.True(Until(() => Sounds().Any(s => s.name.StartsWith("BAT_ATTACK"))));
            AudioSource far = Sounds().First(s => s.name.StartsWith("BAT_ATTACK"));
            Assert.Equal((1f, Bruno.transform.position + Vector3.up * 1.5f), (far.spatialBlend, far.transform.position));

            // Twenty frames let the first swoop play out before the next one starts.
            Game.Run("frames 20");
            Under(Alice);
            Game.Admin("Piqué maintenant");
            // With the first player clawed, both the screech and the attack play flat
            // (spatialBlend 0).
            Assert.True(Until(() => Sounds().Any(s => s.name == "BAT_SCREECH" && s.spatialBlend == 0f)));
            Assert.Contains(Sounds(), s => s.name.StartsWith("BAT_ATTACK") && s.spatialBlend == 0f);
            Game.Run("frames 1");
            // One frame after the claw the veil's red channel reads 0.02, and 50 frames later its
            // alpha is back to 0.
            Assert.Equal(0.02f, Veil.r);
            Game.Run("frames 50");
            Assert.Equal(0f, Veil.a);
        });

        [Fact]
        public void ShooingSendsTheSwarmOffAndABerserkOneFallsAtTheThirdClap() => Night(() =>
        {
            // Each clap puts the player under the swarm again, waits 45 frames, presses H and
            // returns only the keys reported during that clap.
            Func<List<string>> clap = () => { Under(Alice); return Reported("frames 45", "key H", "frames 1"); };
            Under(Alice);
            Game.Run("frames 1");
            // The shoo prompt appears one frame after the player stands under a swarm.
            Assert.Contains("[H] Chasser les chauves-souris", GUI.Shown);
            Assert.Equal(new[] { "bats_shooed" }, Reported("key H", "frames 1"));
            // A shoo puts swarm 0 in mode 3.
            Assert.Equal(3, State.Mode(0));
            Game.Admin("Berserk maintenant");
            // Two claps report nothing, and the swarm stays berserk in mode 2.
            Assert.Empty(clap().Concat(clap()));
            Assert.Equal(2, State.Mode(0));
            Game.Admin("Berserk maintenant"); // a new berserk counts afresh
            Assert.Empty(clap().Concat(clap()));
            // The third clap reports berserk_stopped before bats_shooed, and the swarm goes back
            // to mode 3.
            Assert.Equal(new[] { "berserk_stopped", "bats_shooed" }, clap());
            Assert.Equal(3, State.Mode(0));
        });

        [Fact]
        public void AShotOrASmokeNearbyScaresTheSwarmsAway() => Night(() =>
        {
            Under(Alice);
            // The hunter stands 6 units below the aim point with a loaded, aimed gun, so pressing
            // E fires the shot.
            Alice.transform.position -= Vector3.up * 6f;
            Alice.Role = PlayerController.PlayerRole.Hunter;
            Alice.IsGunLoaded = Alice.IsAiming = true;
            Assert.Equal(new[] { "bats_shooed" }, Reported("key E", "frames 1"));
            Assert.Equal(3, State.Mode(0));

            Game.Run("frames 250");
            // Until waits for swarm 0 to come back to mode 0 before the smoke part starts.
            Assert.True(Until(() => State.Mode(0) == 0)); // 6 s of flight
            Under(Alice);
            GameManager game = GameManager.Instance;
            // A smoke item is spawned at the player's feet and claimed through the RPC so that
            // UseItem acts on it.
            game.Runner.Spawn(game.spawnableItemPrefabs.OfType<SmokeItem>().First(), Alice.transform.position, Quaternion.identity).Rpc_ClaimItem(Alice.Ref);
            // Sixty frames after the item is used, a single bats_shooed must have been reported.
            Assert.Equal(new[] { "bats_shooed" }, Reported(() => { Alice.UseItem(); Game.Run("frames 60"); }));
            Assert.Equal(3, State.Mode(0));
        });

        [Fact]
        public void ACandleFlameNearbyPutsTheSwarmToFlight() => Night(() =>
        {
            Under(Alice);
            Game.Admin("Poser une bougie à mes pieds");
            Game.Run("frames 1");
            Assert.Equal(3, State.Mode(0));
        });

        [Fact]
        public void TheAdminSwitchTurnsTheBatsOffAndOn() => Night(() =>
        {
            // The halloween mod's own switch is recorded so the test can show the admin toggle
            // leaves it unchanged.
            bool halloween = Game.Config<bool>("lycans.halloween", "Général", "Active").Value;
            Game.Admin("Activer / couper");
            Assert.Equal((false, halloween), (Cfg<bool>("Général", "Active").Value, Game.Config<bool>("lycans.halloween", "Général", "Active").Value));
            Game.Run("frames 1");
            // With the bats switched off, the swarms are gone within one frame.
            Assert.Equal(0, State.Count);
            Game.Admin("Activer / couper");
            Assert.True(Cfg<bool>("Général", "Active").Value);
        });

        [Fact]
        public void AnOldConfigWithTheShooKeyOnGIsMovedToHOnce()
        {
            string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg");
            // The config file on disk is rewritten with the shoo key on G and the moved flag set
            // to false.
            string text = System.IO.File.ReadAllText(path).Replace("Chasser = H", "Chasser = G").Replace("Deplacee = true", "Deplacee = false");
            Assert.Contains("Chasser = G", text);
            System.IO.File.WriteAllText(path, text);
            // The game starts again with that file: the plug-in is loaded anew (and keeps the bats from now on).
            var old = BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.Guid].Instance.GetComponent<Bats>();
            var again = new GameObject(Plugin.Guid);
            UnityEngine.Object.DontDestroyOnLoad(again);
            again.AddComponent<Plugin>();
            UnityEngine.Object.DestroyImmediate(old);
            // What the old copy built goes with it: the new one builds its own swarms and veil.
            foreach (string name in new[] { "LycansBats", "LycansBatVeil" })
                for (GameObject left; (left = GameObject.Find(name)) != null;) UnityEngine.Object.DestroyImmediate(left);
            // The new plug-in read that file, moved the key to H and set the flag to true, so the
            // move is not repeated.
            Assert.Equal((KeyCode.H, true), (Cfg<KeyCode>("Touches", "Chasser").Value, Cfg<bool>("Touches", "ToucheChasserDeplacee").Value));
        }

        [Fact]
        public void ModelsAreReadOnceFromTheirEmbeddedFiles()
        {
            // The bat mesh loads under its own name with 0 vertices here, and a second call
            // returns the very same object.
            Mesh bat = Models.Mesh("halloween_bat");
            Assert.Equal(("halloween_bat", 0), (bat.name, bat.vertexCount));
            Assert.Same(bat, Models.Mesh("halloween_bat"));
            // An unknown model name gives null rather than an exception.
            Assert.Null(Models.Mesh("no_such_model"));
            Assert.Equal("halloween_bat_hq", Models.Mesh("halloween_bat_hq")?.name);
            // The second argument becomes _Smoothness; the base map is 2 pixels wide, and a normal
            // map is set as well.
            Material material = Models.Material("halloween_bat", 0.35f);
            Assert.Equal((2, 0.35f), (((Texture2D)material.GetTexture("_BaseMap")).width, material.GetFloat("_Smoothness")));
            Assert.NotNull(material.GetTexture("_BumpMap"));
        }
    }
}
