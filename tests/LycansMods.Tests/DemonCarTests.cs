/*
 * Tests the demon car mod, whose networked CarState is read through S for phase, position, yaw,
 * speed, target, driver and timers. The constructor lets her run outside Halloween and removes the
 * random nightly wake-up, so each test wakes her through the admin menu, the event registry or a
 * 100% chance. Helpers teleport players, hide everyone under a far roof, poll a condition frame by
 * frame, start a fresh night, and build a full hunt. Dispose restores the shipped defaults and
 * deletes the shelter.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.DemonCarMod;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class DemonCarTests : IDisposable
    {
        /// <summary>
        /// Read by the lock published under test-busy; true means another event is running.
        /// </summary>
        private static bool _busy;

        /// <summary>Out of Halloween she only runs when the host unticks SeulementHalloween; no random wake-up.</summary>
        public DemonCarTests()
        {
            Game.Start();
            Cfg<bool>("Général", "SeulementHalloween").Value = false;
            Cfg<int>("Général", "ChanceParNuit").Value = 0;
        }

        public void Dispose()
        {
            Cfg<bool>("Général", "SeulementHalloween").Value = true;
            Cfg<int>("Général", "ChanceParNuit").Value = 40;
            UnityEngine.Object.DestroyImmediate(GameObject.Find("Shelter"));
        }

        private static CarState S => ModNetworkHub.Carrier.GetComponent<CarState>();
        private static PlayerController A => Game.Player("Alice");
        private static PlayerController B => Game.Player("Bruno");
        private static float Now => LycansGame.Runner.SimulationTime;
        private static ConfigEntry<T> Cfg<T>(string section, string key) => Game.Config<T>("lycans.demon-car", section, key);
        private static void Admin(string label) => Game.Run("key F10", "click " + label, "key F10");

        private static void Put(PlayerController p, Vector3 at, Vector3 look = default)
        {
            // A zero look keeps the current rotation. The teleport goes through the movement
            // handler's network data, and two frames let it apply.
            p.CharacterMovementHandler.TeleportData = new NetworkTeleportData(at, look == default ? p.transform.rotation : Quaternion.LookRotation(look), false);
            Game.Run("frames 2");
        }

        /// <summary>A shelter in a far corner of the map: she neither sees nor hears who stands under its roof.</summary>
        private static void Shelter(PlayerController p)
        {
            // The roof is built once and reused by later calls and tests until Dispose destroys
            // it.
            GameObject roof = GameObject.Find("Shelter");
            if (roof == null)
            {
                roof = GameObject.CreatePrimitive(PrimitiveType.Cube);
                roof.name = "Shelter";
                roof.transform.position = new Vector3(-25f, 3f, -25f);
                // The 8 × 0.2 × 8 cube centred at (-25, 3, -25) covers x and z from -29 to -21.
                roof.transform.localScale = new Vector3(8f, 0.2f, 8f);
            }
            // Players line up along x at -27 plus their index, so indices 0 to 5 stand between x
            // -27 and -22, all under the roof.
            Put(p, new Vector3(-27f + p.Index, 0f, -25f));
        }

        private static void Until(Func<bool> done, int seconds = 15)
        {
            bool ok = done();
            // Polls every 5 frames, up to seconds × 10 times; the default 15 allows 150 polls, or
            // 750 frames.
            for (int i = 0; i < seconds * 10 && !ok; i++) { Game.Run("frames 5"); ok = done(); }
            Assert.True(ok);
        }

        /// <summary>Nightfall in a fresh round: a new day/night cycle, she is parked.</summary>
        private static void Night()
        {
            // Pregame first, so the Play state starts a new round and a new day/night cycle.
            Game.Run("state Pregame");
            GameManager.LightingManager.TimeOfDay = 17.95f;
            Game.Run("frames 1", "state Play", "frames 50");
        }

        /// <summary>
        /// The point the given distance along her facing: her yaw turns world forward about the
        /// vertical axis.
        /// </summary>
        private static Vector3 Ahead(float distance) => S.Pos + Quaternion.Euler(0f, S.Yaw, 0f) * Vector3.forward * distance;

        /// <summary>A round with two wolves (a test's deaths do not end it), she is parked at the head of the
        /// village's north street, woken up, everyone sheltered: the hunt begins after the wake-up (11 s).</summary>
        private static void Hunt()
        {
            // The wolf count is raised only while Night starts the round, and the finally block
            // sets it back to 1.
            GameManager.Instance.WolvesCount = 2;
            try { Night(); }
            finally { GameManager.Instance.WolvesCount = 1; }
            Put(A, new Vector3(0f, 0f, 4f));
            Game.Run("look 0 0", "frames 2");
            Admin("La garer devant moi");
            // Every player, Alice included, goes under the roof, so the hunt starts with no prey
            // in sight.
            foreach (PlayerController p in LycansGame.Players) Shelter(p);
            Admin("La réveiller maintenant");
            // 555 frames cover the 11 s wake-up before the phase is checked.
            Game.Run("frames 555");
            Assert.Equal(CarState.Hunting, S.Phase);
        }

        /// <summary>Alice's ghost drives her down the empty street for 4 s, then lets go of the wheel.</summary>
        private static void LaunchedByAGhost()
        {
            // Dead Alice takes the wheel with E, drives forward for 175 frames, then gives it back
            // with a second E.
            Game.Run("kill Alice", "key E", "hold UpArrow", "frames 175", "hold UpArrow off", "key E");
            Assert.Equal(-1, S.Driver);
            // She must still be moving faster than 3.6 after the driver lets go, so the next hit
            // happens at speed.
            Assert.True(S.Speed > 3.6f);
        }

        [Fact]
        public void NightfallSetsAWakeUpWithItsChanceAndSheHuntsFromHerSpot()
        {
            // A 100% chance means nightfall always sets a wake-up, and Until allows up to 41 s for
            // it.
            Cfg<int>("Général", "ChanceParNuit").Value = 100;
            int mark = Game.Mark;
            Night();
            Until(() => S.Phase == CarState.Waking, 41);
            Assert.True(Game.Logged(mark, "La Ka Maudite se réveille"));
            Vector3 spot = S.Pos;
            Until(() => S.Phase == CarState.Hunting);
            // Alice is moved 10 m ahead on every poll so that she stays in the headlights until
            // the charge locks onto her.
            Until(() => { Put(A, Ahead(10f)); return S.Charging && S.Target == A.Index; });
            Until(() => Vector3.Distance(spot, S.Pos) > 3f); // she drives off her spot
        }

        [Fact]
        public void SheParksAtNightAndIsOffOutsideIt()
        {
            int mark = Game.Mark;
            Night();
            // At nightfall she is parked and asleep, and the log gives her parking spot.
            Assert.Equal(CarState.Asleep, S.Phase);
            Assert.True(Game.Logged(mark, "[DemonCar] La Ka Maudite est garée en (98.61, 22.28, 179.09)."));
            Game.Run("state Meeting");
            // Outside the night, the Meeting state switches her off entirely.
            Assert.Equal(CarState.None, S.Phase);
        }

        [Fact]
        public void SheWakesOnlyWhenNoOtherEventRunsOrRanAndSleepsAtDaybreak()
        {
            Night();
            // Registers a lock reporting _busy, so the wake-up below must wait while it is true.
            EventLock.Publish("test-busy", () => _busy);
            _busy = true;
            int mark = Game.Mark;
            try { Admin("La réveiller maintenant"); }
            finally { _busy = false; }
            Assert.True(Game.Logged(mark, "En attente : test-busy est déjà là"));
            Assert.Equal(CarState.Asleep, S.Phase);

            // Hunt calls Night, which starts a new cycle, so this wake-up is allowed after the
            // refused one.
            Hunt();
            Assert.True(S.HonkAt > 0f);
            Admin("La rendormir");
            mark = Game.Mark;
            Admin("La réveiller maintenant");
            // Once she has run in a cycle, a second admin wake-up in that cycle is refused.
            Assert.True(Game.Logged(mark, "Pas de réveil : demon-car a déjà eu lieu ce cycle"));

            // Another fresh cycle, so daybreak can be tested on a running hunt.
            Hunt();
            mark = Game.Mark;
            // Setting the time to just past 6 sends her back to sleep within five frames.
            GameManager.LightingManager.TimeOfDay = 6.05f;
            Game.Run("frames 5");
            Assert.True(Game.Logged(mark, "se rendort"));
        }

        [Fact]
        public void HerHeadlightsPickAPreyAndSheCharges()
        {
            Hunt();
            Game.Run("frames 100");
            // Everyone is under the shelter, so after 100 frames she still has no target.
            Assert.Equal(-1, S.Target);
            int mark = Game.Mark;
            Until(() => { Put(A, Ahead(10f)); return S.Charging && S.Target == A.Index; });
            Assert.True(Game.Logged(mark, "Repéré : Alice ; elle fonce."));
        }

        [Fact]
        public void SheKnocksDownComesBackAndDevours()
        {
            Hunt();
            LaunchedByAGhost();
            float hunger = B.Hunger, honk = S.HonkAt;
            // 2.3 m ahead lies in her path, so Bruno is hit within the three frames that follow.
            Vector3 at = Ahead(2.3f);
            Put(B, at);
            Game.Run("frames 3");
            Assert.False(B.IsCanMove());
            Assert.True(Vector3.Distance(at, B.transform.position) > 3f);
            // The hit takes half of MaxHunger, within 0.5; with MaxHunger at 100, for example,
            // hunger drops by 50.
            Assert.Equal(hunger - GameManager.Instance.MaxHunger * 0.5f, B.Hunger, 0.5);
            Assert.Equal(B.Index, S.Target);
            Assert.True(S.HonkAt > honk && S.Charging);
            // Alice's ghost drives again, and Bruno is put back in the path so the second hit
            // lands while he is down.
            Game.Run("key E", "hold UpArrow", "frames 80");
            Put(B, Ahead(2.3f));
            Game.Run("hold UpArrow off");
            Assert.True(B.IsDead);
            // A hit on a downed player kills him, and he is recorded as the one she devours.
            Assert.Equal(B.Index, S.EatVictim);
        }

        [Fact]
        public void AnEmptiedVillagerDiesOfTheFirstHit()
        {
            Hunt();
            LaunchedByAGhost();
            // At 30% of MaxHunger he has less left than the 50% a hit takes, so the first hit
            // kills him.
            B.Hunger = GameManager.Instance.MaxHunger * 0.3f;
            int mark = Game.Mark;
            Put(B, Ahead(2.3f));
            Assert.True(B.IsDead);
            Assert.True(Game.Logged(mark, "Bruno est tué net par la Ka Maudite."));
        }

        [Fact]
        public void ShotsStallHerAndSmokeBlindsHer()
        {
            // Lowered from 5 to 2, so two shots are enough to stall her.
            Cfg<int>("Choc", "BallesPourCaler").Value = 2;
            try
            {
                Hunt();
                for (int i = 0; i < 2; i++)
                {
                    // Bruno stands 10 m to her right, then turns to face her, so Rpc_ShowShot
                    // fires toward the car.
                    Put(B, S.Pos + Vector3.right * 10f, Vector3.left);
                    Put(B, B.transform.position, S.Pos - B.transform.position);
                    B.Rpc_ShowShot();
                }
                Assert.Equal(CarState.Stalled, S.Phase);
                Assert.NotNull(GameObject.Find("KA_SHOT"));
            }
            finally { Cfg<int>("Choc", "BallesPourCaler").Value = 5; }

            // After 510 frames the stall is over and she hunts again.
            Game.Run("frames 510");
            Assert.Equal(CarState.Hunting, S.Phase);
            var smoke = LycansGame.Runner.Spawn(GameManager.Instance.spawnableItemPrefabs.OfType<SmokeItem>().First(), S.Pos);
            Put(B, S.Pos + Vector3.right * 5f);
            // Bruno, 5 m away, owns and triggers the smoke, which blinds her for more than 5 s and
            // drops her target.
            smoke.Owner = B.Ref;
            smoke.ItemTriggered();
            smoke.DestroyItem();
            Assert.True(S.BlindUntil > Now + 5f);
            Assert.Equal(-1, S.Target);
        }

        [Fact]
        public void ACandleLitAheadMakesHerBackOff()
        {
            Hunt();
            Until(() => { Put(A, Ahead(10f)); return S.Charging && S.Target == A.Index; });
            // The candle lands at Alice's feet, 10 m ahead of the charging car.
            Admin("Poser une bougie à mes pieds");
            Game.Run("frames 50");
            // A negative speed means she reverses away from the candle, and the charge is dropped.
            Assert.True(S.Speed < 0f);
            Assert.Equal(-1, S.Target);
            Game.Run("state Pregame");                             // the candle goes out with the round
        }

        [Fact]
        public void ADeadPlayerTakesTheWheel()
        {
            Hunt();
            Game.Run("kill Alice", "key E");
            Assert.Equal(A.Index, S.Driver);
            // Other mods can ask the AppDomain slot whether a player index is the current ghost
            // driver.
            Assert.True(((Func<int, bool>)AppDomain.CurrentDomain.GetData("lycans.ghosts.driver"))(A.Index));

            float honk = S.HonkAt;
            // Holding Space while driving forward sounds the horn, and the speed stays between 1.5
            // and 12.
            Game.Run("hold UpArrow", "hold Space", "frames 90", "hold Space off");
            Assert.InRange(S.Speed, 1.5f, 12f);
            Assert.True(S.HonkAt > honk);
            // The down arrow takes her into reverse.
            Game.Run("hold UpArrow off", "hold DownArrow", "frames 100", "hold DownArrow off");
            Assert.True(S.Speed < 0f);
            Game.Run("frames 200");
            // With no key held for 200 frames, she moves forward again.
            Assert.True(S.Speed > 0.2f);
        }

        [Fact]
        public void TheWakeUpCinematicHoldsEveryone()
        {
            Cfg<bool>("Général", "AfficherCinematique").Value = true;
            try
            {
                Night();
                Admin("La garer devant moi");
                Admin("La réveiller maintenant");
                // During the cinematic, players cannot move and looting has no effect.
                Assert.False(A.IsCanMove());
                Loot loot = UnityEngine.Object.FindObjectsOfType<Loot>().First(l => l.Available);
                Game.Run("interact Alice " + loot.name);
                Assert.True(loot.Available);
                // The camera leaves its anchor point by more than 2 m while the cinematic plays.
                Assert.True(Vector3.Distance(A.LocalCameraHandler.LocalCamera.transform.position, A.cameraAnchorPoint.position) > 2f);
            }
            finally { Cfg<bool>("Général", "AfficherCinematique").Value = false; }
            // With the setting back off, the player can move again.
            Assert.True(A.IsCanMove());
        }

        [Fact]
        public void AdminParksHerAheadAndRecordsAndRemovesParkingSpots()
        {
            // Parking spots are kept as lines in this file in the BepInEx config folder.
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "lycans.demon-car.parking.txt");
            Night();
            // Five metres ahead lies past the ground's edge: she keeps the admin's height.
            Put(A, new Vector3(0f, 0f, 28f), Vector3.forward);
            Admin("La garer devant moi");
            Assert.True(Vector3.Distance(new Vector3(0f, 0f, 33f), S.Pos) < 0.01f);
            Put(A, new Vector3(-8f, 0f, 12f));
            Admin("Noter sa place de parking ici (regard = sa direction)");
            // A recorded line starts with 1 and then the x, y and z of the spot, each with two
            // decimals.
            Assert.Contains(File.ReadAllLines(file), l => l.StartsWith("1;-8.00;0.00;12.00;"));
            // Recording a spot also moves the car onto it.
            Assert.Equal(new Vector3(-8f, 0f, 12f), S.Pos);
            // Removal deletes the line of the spot closest to the admin, which is the one just
            // recorded.
            Admin("Supprimer la place de parking la plus proche");
            Assert.DoesNotContain(File.ReadAllLines(file), l => l.StartsWith("1;-8.00;"));
        }

        [Fact]
        public void AnotherModCanStartHerThroughTheEventRegistry()
        {
            Night();
            // Other mods find events in an ArrayList of Hashtables stored in AppDomain data, keyed
            // by id, with canStart and start delegates.
            Hashtable entry = ((ArrayList)AppDomain.CurrentDomain.GetData("lycans.events.registry")).Cast<Hashtable>().First(e => (string)e["id"] == "demon-car");
            Assert.True(((Func<bool>)entry["canStart"])());
            Assert.True(((Func<bool>)entry["start"])());
            Game.Run("frames 2");
            Assert.Equal(CarState.Waking, S.Phase);
            // Once she is waking, canStart reports false, so no second start is offered.
            Assert.False(((Func<bool>)entry["canStart"])());
        }
    }
}
