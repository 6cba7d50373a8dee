/*
 * Tests the wild hunt event: the tests drive it through the admin menu (F10, click, F10) and read
 * its progress from the HuntState component on the network carrier. The phases the tests check are
 * 0 with no hunt under way, 1 for the warning after the horn, 2 for the ride, 3 for leaving and 4
 * for the paid passage. Roofs are cubes parented above players' heads. Dispose removes them all
 * after each test. Ride reuses a phase-2 hunt that still has more than 60 s to run; otherwise it
 * starts a 240 s hunt and waits until the pack is near its target.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.WildHuntMod;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class WildHuntTests : System.IDisposable
    {
        /// <summary>
        /// This flag is read by the lambda published to EventLock, so a test can make another event
        /// appear to be running.
        /// </summary>
        private static bool _busy;

        public WildHuntTests() => Game.Start();

        /// <summary>
        /// xUnit creates and disposes one instance per test, so every roof is removed before the
        /// next test runs.
        /// </summary>
        public void Dispose() { foreach (PlayerController p in LycansGame.Players) Roof(p, false); }

        private static HuntState S => ModNetworkHub.Carrier.GetComponent<HuntState>();
        private static PlayerController A => Game.Player("Alice");
        private static float Now => LycansGame.Runner.SimulationTime;
        private static ConfigEntry<T> Cfg<T>(string key) => Game.Config<T>("lycans.wild-hunt", "Général", key);

        private static void Admin(string label) => Game.Run("key F10", "click " + label, "key F10");

        private static void Put(PlayerController p, Vector3 at)
        {
            p.CharacterMovementHandler.TeleportData = new NetworkTeleportData(at, p.transform.rotation, false);
            // The teleport is written through network data, and two frames let it take effect
            // before the caller goes on.
            Game.Run("frames 2");
        }

        /// <summary>A roof just over the player's head (or none): under it the pack neither sees nor tramples him.</summary>
        private static void Roof(PlayerController p, bool on)
        {
            Transform roof = p.transform.Find("Roof");
            // DestroyImmediate removes the old roof at once, so adding a new roof never leaves two
            // children named Roof.
            if (roof != null) Object.DestroyImmediate(roof.gameObject);
            if (!on) return;
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = "Roof";
            cube.transform.SetParent(p.transform, false);
            // The roof is placed 3 units up in local space, so it follows the player when he is
            // moved.
            cube.transform.localPosition = Vector3.up * 3f;
        }

        private static void Until(System.Func<bool> done)
        {
            // The condition is polled for at most 100 × 5 = 500 frames, and the final assert makes
            // a timeout fail the test.
            for (int i = 0; i < 100 && !done(); i++) Game.Run("frames 5");
            Assert.True(done());
        }

        /// <summary>A fresh round where the horn sounds now (phase 1, warning).</summary>
        private static void Horn()
        {
            Game.Round();
            Admin("La déclencher maintenant");
            Game.Run("frames 2");
        }

        /// <summary>The ride (phase 2, 240 s long) past its dive onto the village, everyone under a roof; kept while it lasts.</summary>
        private static void Ride(bool fresh = false)
        {
            foreach (PlayerController p in LycansGame.Players) Roof(p, true);
            // A hunt already in phase 2 with more than 60 s left is kept, which saves replaying
            // the horn and the dive.
            if (!fresh && S.Phase == 2 && S.EndAt - Now > 60f) return;
            ConfigEntry<int> duration = Cfg<int>("DureeSecondes");
            int old = duration.Value;
            duration.Value = 240;
            try { Horn(); Game.Run("frames 1000"); }
            finally { duration.Value = old; }
            // Only the horizontal distance between the pack and its target point is compared,
            // ignoring height.
            Until(() => new Vector2(S.To.x - S.PackPos.x, S.To.z - S.PackPos.z).magnitude < 6f);
        }

        [Fact]
        public void NightfallRollsTheHuntAndTheHornOpensItsPath()
        {
            Cfg<int>("ChanceParNuit").Value = 100;
            try
            {
                // With a 100 % chance, the roll must be logged every night when the hunt is not
                // Halloween-only, and only in the Halloween season when it is. Either way the
                // phase stays 0 until the horn sounds.
                foreach (bool only in new[] { true, false })
                {
                    Cfg<bool>("SeulementHalloween").Value = only;
                    Game.Run("state Pregame");
                    // The clock is set just short of nightfall, so the frame and the switch to
                    // Play cross it and trigger the roll.
                    GameManager.LightingManager.TimeOfDay = 17.95f;
                    int mark = Game.Mark;
                    Game.Run("frames 1", "state Play", "frames 50");
                    Assert.Equal(!only || SeasonHooks.Current == SeasonHooks.Halloween, Game.Logged(mark, "passera cette nuit"));
                    Assert.Equal(0, S.Phase);
                }
            }
            finally { Cfg<int>("ChanceParNuit").Value = 35; Cfg<bool>("SeulementHalloween").Value = true; }

            Horn();
            Assert.Equal(1, S.Phase);
            // The average of all loot positions serves as the village centre. The path must start
            // 70 units from it and end 25 units from it.
            Vector3 center = Object.FindObjectsOfType<Loot>().Aggregate(Vector3.zero, (a, l) => a + l.transform.position) / Object.FindObjectsOfType<Loot>().Length;
            Assert.Equal(70f, Vector3.Distance(S.From, center), 1);
            Assert.Equal(25f, Vector3.Distance(S.To, center), 1);
        }

        [Fact]
        public void AnotherEventDelaysTheHornAndTheHuntHoldsTheLock()
        {
            EventLock.Publish("test-busy", () => _busy);
            _busy = true;
            int mark = Game.Mark;
            // While the other event reports busy, the horn waits and logs its name. Once the flag
            // is cleared, the admin trigger starts the hunt, which then reports itself to any
            // other caller of the lock.
            try { Horn(); }
            finally { _busy = false; }
            Assert.True(Game.Logged(mark, "En attente : test-busy est déjà là"));
            Assert.Equal(0, S.Phase);
            Admin("La déclencher maintenant");
            Game.Run("frames 2");
            Assert.Equal("wild-hunt", EventLock.OtherActive("test"));
        }

        [Fact]
        public void TheWarningIsACinematicThenACountdownAndNobodyActs()
        {
            Horn();
            Roof(A, false);
            Game.Run("frames 100");
            // A camera far from its anchor shows that the cinematic is playing. Meanwhile the
            // player cannot move and loot cannot be taken.
            Assert.True(Vector3.Distance(A.LocalCameraHandler.LocalCamera.transform.position, A.cameraAnchorPoint.position) > 1f);
            Assert.False(A.IsCanMove());
            Loot loot = Object.FindObjectsOfType<Loot>().First(l => l.Available);
            Game.Run("interact Alice " + loot.name);
            Assert.True(loot.Available);
            // After 500 more frames, the countdown text is shown and movement is allowed again.
            Game.Run("frames 500");
            Assert.Contains("THE WILD HUNT", GUI.Shown);
            Assert.Contains(GUI.Shown, t => t.StartsWith("Take shelter under a roof!"));
            Assert.True(A.IsCanMove());
            Roof(A, true);
            Game.Run("frames 5");
            Assert.Contains(GUI.Shown, t => t.StartsWith("Sheltered ✓"));
        }

        [Fact]
        public void ItIsColdWhileTheHuntIsNear()
        {
            Game.Round();
            // NaN means that no temperature override is set.
            Assert.True(float.IsNaN(WeatherHooks.TemperatureOverride));
            Horn();
            Assert.Equal(-10f, WeatherHooks.TemperatureOverride);
            Game.Run("frames 200");
            Assert.Contains("-10 °C", GUI.Shown);
            Game.Run("state Meeting");
            Assert.True(float.IsNaN(WeatherHooks.TemperatureOverride));
        }

        [Fact]
        public void ThePackHuntsWhoeverIsInTheOpen()
        {
            Ride();
            PlayerController prey = Game.Player("Chloé");
            Roof(prey, false);
            int mark = Game.Mark;
            Until(() => S.Target == prey.Index);
            Assert.True(Game.Logged(mark, "La meute traque Chloé"));
        }

        [Fact]
        public void TheColumnTramplesOncePer8SecondsAndNeverRaisesStamina()
        {
            Ride();
            PlayerController low = Game.Player("David"), full = Game.Player("Emma");
            Roof(low, false);
            Roof(full, false);
            low.Hunger = 0.5f;
            full.Hunger = GameManager.Instance.MaxHunger;
            // This point is 3 units behind the pack along its yaw, at ground height. Both players
            // are put there, so each is trampled.
            Vector3 under = S.PackPos - Quaternion.Euler(0f, S.Yaw, 0f) * Vector3.forward * 3f;
            under.y = 0f;
            int mark = Game.Mark;
            Put(low, under);
            Put(full, S.PackPos - Quaternion.Euler(0f, S.Yaw, 0f) * Vector3.forward * 3f - Vector3.up * S.PackPos.y);
            Assert.True(Game.Logged(mark, "David est renversé") && Game.Logged(mark, "Emma est renversé"));
            // Trampling never raises hunger. A full player drops to 85 % of the maximum and is
            // left unable to move.
            Assert.True(low.Hunger <= 0.5f);
            Assert.Equal(GameManager.Instance.MaxHunger * 0.85f, full.Hunger, 0.1);
            Assert.False(full.IsCanMove());

            // A second pass soon after, within the 8 seconds, must not trample again, so hunger
            // stays at 85 %.
            Put(full, S.PackPos - Vector3.up * S.PackPos.y);
            Game.Run("frames 5");
            Assert.Equal(GameManager.Instance.MaxHunger * 0.85f, full.Hunger, 0.1);
        }

        [Fact]
        public void EachClientSeesThePackAndItsPreyIsWarned()
        {
            Ride();
            Roof(A, false);
            Until(() => S.Target == A.Index);
            Game.Run("frames 20");
            Transform pack = GameObject.Find("WildHunt").transform;
            // The pack is expected to show nine figures named Huntsman or Rider, and the targeted
            // player sees the warning.
            Assert.Equal(9, pack.Cast<Transform>().Count(t => t.name == "Huntsman" || t.name == "Rider"));
            Assert.Contains("The Wild Hunt is after you!  Take shelter!", GUI.Shown);
        }

        [Fact]
        public void TheFerryWaitsAtAPontoonOfTheMapOrNowhere()
        {
            Game.Round();
            // Both built-in pontoons are removed by standing at each one, and each removal is
            // written as a line to the config file.
            foreach (Vector3 builtin in new[] { new Vector3(87.82f, 21.76f, 182.86f), new Vector3(138.58f, 22.05f, 207.18f) })
            {
                Put(A, builtin);
                Admin("Supprimer le ponton le plus proche");
            }
            Assert.Contains("1;87.82;21.76;182.86;86", File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "lycans.wild-hunt.pontoons-removed.txt")));
            Put(A, new Vector3(20f, 0f, 20f));
            Admin("Noter un ponton ici (regard vers l'eau)");
            // A fresh ride must park the ferry at the only pontoon left, the one noted by hand.
            // Once that is removed too, the hunt logs that no pontoon is known.
            Ride(true);
            Assert.True(S.FerryOn);
            Assert.Equal(new Vector3(20f, 0f, 20f), S.FerryPos);
            Assert.Contains(GUI.Shown, t => t.StartsWith("At the end of a pier, a ferryman waits"));

            Put(A, new Vector3(20f, 0f, 20f));
            Admin("Supprimer le ponton le plus proche");
            int mark = Game.Mark;
            Ride(true);
            Assert.False(S.FerryOn);
            Assert.True(Game.Logged(mark, "Aucun ponton connu"));
        }

        [Fact]
        public void HoldingTheKeyAtTheFerryPaysThePassageWithALife()
        {
            Ride();
            Admin("Passeur à mes pieds (test)");
            // Holding F for 130 frames at the ferry moves the hunt to phase 4 with Alice as the
            // sacrificer and freezes the others. 890 frames later she is dead and the phase is
            // back to 0.
            Game.Run("hold F", "frames 130", "hold F off");
            Assert.Equal(4, S.Phase);
            Assert.Equal(A.Index, S.Sacrificer);
            Assert.False(Game.Player("Bruno").IsCanMove());
            Game.Run("frames 790");
            Assert.Contains("THE PRICE OF PASSAGE", GUI.Shown);
            Game.Run("frames 100");
            Assert.True(A.IsDead);
            Assert.Equal(0, S.Phase);
        }

        [Fact]
        public void ThePackLeavesWhenSentBackOrWhenPlayStops()
        {
            Ride();
            // Sending the pack back moves it to phase 3, and it reaches 0 within 180 frames. A
            // meeting ends a hunt straight away.
            Admin("La renvoyer au ciel");
            Assert.Equal(3, S.Phase);
            Game.Run("frames 180");
            Assert.Equal(0, S.Phase);

            Horn();
            Game.Run("state Meeting");
            Assert.Equal(0, S.Phase);
        }

        [Fact]
        public void AdminNotesAndRemovesPontoonsAndMovesTheFerry()
        {
            string notes = Path.Combine(BepInEx.Paths.ConfigPath, "lycans.wild-hunt.pontoons.txt");
            Ride();
            Put(A, new Vector3(-12f, 0f, 7f));
            Admin("Noter un ponton ici (regard vers l'eau)");
            // A noted pontoon is written as 1 followed by x, y and z to two decimals, with ';'
            // between the values.
            Assert.Contains(File.ReadAllLines(notes), l => l.StartsWith("1;-12.00;0.00;7.00;"));
            Admin("Supprimer le ponton le plus proche");
            Assert.DoesNotContain(File.ReadAllLines(notes), l => l.StartsWith("1;-12.00;0.00;7.00;"));

            Admin("Passeur à mes pieds (test)");
            Assert.True(S.FerryOn);
            Assert.Equal(A.transform.position, S.FerryPos);
            Admin("Retirer le passeur (cette chasse)");
            Assert.False(S.FerryOn);
        }
    }
}
