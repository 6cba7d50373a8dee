/*
 * Tests for the revenants: dead players who come back as ghosts that are seen, felt and, for the
 * local dead player, piloted. Rise sets up a death at a chosen point and then triggers the rising
 * through the admin tab, and SendBack ends it the same way; tests that leave ghosts out call
 * SendBack, often in a finally block, so that the next test starts clean. The shared RevenantState
 * holds each ghost's position, the end of the haunting and the slow deadlines. Candle light is
 * faked by writing delegates into AppDomain data, and each test puts the old values back
 * afterwards.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.RevenantsMod;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class RevenantsTests
    {
        public RevenantsTests() => Game.Start();

        private static RevenantState S => ModNetworkHub.Carrier.GetComponent<RevenantState>();
        private static float Now => GameManager.Instance.Runner.SimulationTime;
        private static PlayerController Local => Game.Player("1");
        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);
        private static string Name(PlayerController p) => p.PlayerData.Username.ToString();
        /// <summary>
        /// True while any audio source under the audio manager has this clip name.
        /// </summary>
        private static bool Sound(string clip) => AudioManager.Instance.GetComponentsInChildren<AudioSource>().Any(s => s.name == clip);

        /// <summary>A round where the first villager (or the local player) died at <paramref name="at"/>, then the admin raises the dead.</summary>
        private static PlayerController Rise(Vector3 at, bool local = false)
        {
            // Plays new rounds until the local player is not a wolf, so his death does not end the
            // game.
            do Game.Round(); while (local && Local.Role == PlayerController.PlayerRole.Wolf);   // his death must not end the game
            // If no local ghost is asked for, the victim is the first non-wolf player other than
            // the local one.
            PlayerController dead = local ? Local : LycansGame.Players.First(p => p != Local && p.Role != PlayerController.PlayerRole.Wolf);
            dead.transform.position = at;
            Game.Run("kill " + Name(dead), "key F10", "click Les faire revenir maintenant", "key Escape");
            return dead;
        }

        private static void SendBack() => Game.Run("key F10", "click Les renvoyer", "key Escape", "frames 1");

        [Fact]
        public void AtNightfallTheDeadRiseAtTheirBodies()
        {
            // Turns off the Halloween-only rule and sets the nightly chance to 100% so the rising
            // at nightfall must happen; the finally block restores 50 and the Halloween rule.
            Setting<bool>("SeulementHalloween").Value = false;
            Setting<int>("ChanceParNuit").Value = 100;
            try
            {
                Game.Run("state Pregame");
                GameManager.LightingManager.TimeOfDay = 12f;          // daytime, so that 17.99 is no dawn
                Game.Run("frames 1", "state Play");
                PlayerController dead = LycansGame.Players.First(p => p != Local && p.Role != PlayerController.PlayerRole.Wolf);
                dead.transform.position = new Vector3(3, 0, 3);
                Game.Run("kill " + Name(dead));
                // Setting the clock to 17.99 after noon makes the next frames cross into night.
                GameManager.LightingManager.TimeOfDay = 17.99f;
                Game.Run("frames 5");
                float night = Time.time;
                while (!S.Active(dead.Index) && Time.time < night + 51f) Game.Run("frames 25");
                // The rising must come 15 to 51 s after nightfall.
                Assert.InRange(Time.time - night, 15f, 51f);
                // The ghost appears at the body's x/z, 1.525 m above the ground.
                Assert.Equal(new Vector3(3, 1.525f, 3), S.Pos(dead.Index));   // hovering over the ground
                // The haunting must end about 30 s after the rising.
                Assert.InRange(S.Until - Now, 29f, 30.01f);
            }
            finally { Setting<bool>("SeulementHalloween").Value = true; Setting<int>("ChanceParNuit").Value = 50; SendBack(); }
        }

        [Fact]
        public void WithoutADeadNobodyRises()
        {
            Game.Round();
            int mark = Game.Mark;
            Game.Run("key F10", "click Les faire revenir maintenant", "key Escape", "frames 1");
            // With nobody dead, the admin button only logs that nobody comes back.
            Assert.True(Game.Logged(mark, "[Revenants] Aucun mort : personne ne revient."));
        }

        [Fact]
        public void TheLivingAreWarnedAndSeeFaintGhostsUntilSentBack()
        {
            PlayerController dead = Rise(new Vector3(5, 0, -8));
            Game.Run("frames 60");
            Assert.Contains(GUI.Shown, t => t.Contains(Translations.Text("les morts reviennent hanter le village", "the dead return to haunt the village")));
            GameObject ghost = GameObject.Find("Revenant");
            Assert.Equal("halloween_spectre", ghost.GetComponentInChildren<MeshFilter>().sharedMesh.name);
            // For a living viewer the ghost is faint, with an alpha of 0.1 to 0.13.
            Assert.InRange(ghost.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_BaseColor").a, 0.1f, 0.13f);

            SendBack();
            Assert.False(S.Active(dead.Index));
            Game.Run("frames 60");
            // The ghost object is destroyed within 60 frames of SendBack.
            Assert.Null(GameObject.Find("Revenant"));
        }

        [Fact]
        public void TheHauntingEndsWithPlayAndDoesNotRiseAgainWhenPlayResumes()
        {
            Rise(new Vector3(5, 0, -8));
            Game.Run("frames 60", "state Meeting", "frames 1", "state Play", "frames 1");
            // Once the meeting has ended the haunting, going back to play must not start a new
            // rising.
            Assert.False(Sound("REV_RISE"));
            Assert.True(S.Until <= Now);
        }

        [Fact]
        public void ABrushedLivingIsSlowedAndChilled()
        {
            long touched = LycansMod.AchievementsMod.Registry.Profile.Get("revenant_touched");
            Rise(new Vector3(-6, 0, 6));
            // The local player is put 0.5 m from the ghost, so the first frame counts as a touch.
            Local.transform.position = new Vector3(-5.5f, 0, 6);
            Game.Run("frames 1");
            // The touch slows the player for 2.5 to 3 s, plays one of the two touch clips and adds
            // 1 to the profile's revenant_touched counter.
            Assert.InRange(S.SlowUntil(Local.Index) - Now, 2.5f, 3f);
            Assert.True(Sound("REV_TOUCH") || Sound("REV_TOUCH2"));
            Assert.Equal(touched + 1, LycansMod.AchievementsMod.Registry.Profile.Get("revenant_touched"));

            Vector3 from = Local.transform.position;
            Game.Run("hold W", "frames 25", "hold W off");
            float slowed = Vector3.Distance(from, Local.transform.position);
            Game.Run("frames 150");
            from = Local.transform.position;
            Game.Run("hold W", "frames 25", "hold W off");
            // Compares 25 frames of walking while slowed with 25 frames once the slow has run out
            // after 150 frames.
            Assert.InRange(slowed / Vector3.Distance(from, Local.transform.position), 0.5f, 0.6f);   // RalentissementPourcent 45
            SendBack();
        }

        [Fact]
        public void TheDeadPilotTheirGhostWithItsCameraEarsAndHud()
        {
            // Spectating player 1 before the rising puts the camera on his own body; the rising
            // must move it.
            Game.Run("spectate 1");                                     // the camera shows his own body
            Rise(new Vector3(-10, 0, -10), local: true);
            Game.Run("frames 2");
            // The body's listener is turned off and the ghost's own listener is used.
            Assert.False(Local.AudioListener.enabled);
            Assert.True(GameObject.Find("RevenantEars").GetComponent<AudioListener>().enabled);
            Assert.Contains(Translations.Text("TU REVIENS D'ENTRE LES MORTS", "YOU RETURN FROM THE DEAD"), GUI.Shown);
            Assert.Contains(GUI.Shown, t => t.StartsWith("REVENANT · "));
            Vector3 ghost = S.Pos(Local.Index);
            // The camera sits 3.2 m from a point 0.7 m above the ghost.
            Assert.Equal(3.2f, Vector3.Distance(ghost + Vector3.up * 0.7f, Local.LocalCameraHandler.LocalCamera.transform.position), 1);

            Game.Run("hold W", "frames 25", "hold W off", "frames 5");
            Assert.InRange(Vector3.Distance(ghost, S.Pos(Local.Index)), 2f, 3f);       // 5.5 m/s for 0.5 s
            ghost = S.Pos(Local.Index);
            // A move request 50 m ahead is cut down to what one step allows, so the ghost only
            // moves 0.5 to 2.5 m.
            ActionRequests.Request("revenant.move", Local, 0, ghost + Vector3.forward * 50f);
            Assert.InRange(Vector3.Distance(ghost, S.Pos(Local.Index)), 0.5f, 2.5f);   // cut to what 0.1 s allows

            SendBack();
            // SendBack gives the listener back to the body and removes the ghost's one.
            Assert.True(Local.AudioListener.enabled);
            Assert.Null(GameObject.Find("RevenantEars"));
        }

        [Fact]
        public void APilotRisesAndSinksWithSpaceAndCtrlAndIsDrivenOutOfCandleLight()
        {
            Rise(new Vector3(-10, 0, -10), local: true);
            Game.Run("hold Space", "frames 100", "hold Space off", "frames 5");
            // The checked range is just under the MaxHeight of 5.525 m.
            Assert.InRange(S.Pos(Local.Index).y, 5.3f, 5.53f);                     // up to MaxHeight 5.525
            Game.Run("hold LeftControl", "frames 150", "hold LeftControl off", "frames 5");
            Assert.InRange(S.Pos(Local.Index).y, 0.72f, 0.8f);                     // down to MinHeight 0.725

            System.AppDomain d = System.AppDomain.CurrentDomain;
            object lit = d.GetData("lycans.candles.inLight"), near = d.GetData("lycans.candles.nearest");
            Vector3 candle = S.Pos(Local.Index) + Vector3.forward;                 // a flame 1 m ahead, lighting 3 m
            // Publishes a fake candle 1 m ahead of the ghost that lights everything within 3 m on
            // the ground plane and always reports itself as the nearest.
            CandleHooks.Publish(p => Vector3.Distance(new Vector3(p.x, 0, p.z), new Vector3(candle.x, 0, candle.z)) < 3f, p => candle);
            try
            {
                Game.Run("frames 40");
                Vector3 at = S.Pos(Local.Index);
                // After 40 frames the ghost has been pushed out to 3 to 3.3 m from the candle, on
                // the side it came from (lower z).
                Assert.InRange(Vector3.Distance(new Vector3(at.x, 0, at.z), new Vector3(candle.x, 0, candle.z)), 3f, 3.3f);
                Assert.True(at.z < candle.z);
            }
            finally { d.SetData("lycans.candles.inLight", lit); d.SetData("lycans.candles.nearest", near); SendBack(); }
        }

        [Fact]
        public void APilotWailsOnceInTenSecondsAndCreaksTheNearestDoor()
        {
            // Picks the door closest to the world origin, and Rise places the ghost 1 m from it.
            Door door = Object.FindObjectsOfType<Door>().OrderBy(d => d.transform.position.magnitude).First();
            bool open = door.IsOpen;
            Rise(door.transform.position + new Vector3(1, 0, 0), local: true);
            Game.Run("key Mouse0");
            // A wail is a REV_WAIL source heard up to 45 m away.
            Assert.Contains(AudioManager.Instance.GetComponentsInChildren<AudioSource>(), s => s.name == "REV_WAIL" && s.maxDistance == 45f);
            Game.Run("frames 10", "key Mouse0");
            // A second click 10 frames after the first must not produce a wail source.
            Assert.False(Sound("REV_WAIL"));

            Game.Run("frames 20");
            Assert.Contains("[E] " + Translations.Text("faire grincer la porte", "creak the door"), GUI.Shown);
            Game.Run("key E");
            // Pressing E near the door toggles it from the state it had and plays the creak.
            Assert.NotEqual(open, door.IsOpen);
            Assert.True(Sound("REV_CREAK"));
            SendBack();
        }

        [Fact]
        public void APilotFarFromDoorsBlowsOutTheNearestLitLantern()
        {
            Lantern lantern = GameObject.Find("Lantern 1").GetComponent<Lantern>();
            Rise(lantern.transform.position + new Vector3(1, 0, 0), local: true);
            // The lantern is switched on after the rising, so the ghost has a lit lantern to blow
            // out.
            lantern.Switch(true);
            Game.Run("frames 20");
            Assert.Contains("[E] " + Translations.Text("souffler la lanterne", "blow out the lantern"), GUI.Shown);
            Game.Run("key E");
            // Pressing E turns the lantern off and plays the blow clip.
            Assert.False(lantern.active);
            Assert.True(Sound("REV_BLOW"));
            SendBack();
        }

        [Fact]
        public void TheDeadSeeGhostsClearerAndCandleLightTurnsThemPurple()
        {
            Rise(new Vector3(-10, 0, -10), local: true);                // a dead viewer, far off
            PlayerController other = LycansGame.Players.First(p => !p.IsDead && p.Role != PlayerController.PlayerRole.Wolf);
            other.transform.position = new Vector3(10, 0, 10);
            // Raises a second dead player's ghost at (10, 0, 10), far from the local dead viewer
            // at (-10, 0, -10).
            Game.Run("kill " + Name(other), "key F10", "click Les faire revenir maintenant", "key Escape", "frames 60");
            // Takes the ghost nearest the second body, because the local player's own ghost also
            // exists.
            GameObject ghost = Object.FindObjectsOfType<Transform>().Where(t => t.name == "Revenant")
                .OrderBy(t => Vector3.Distance(t.position, other.transform.position)).First().gameObject;
            Material look = ghost.GetComponentInChildren<MeshRenderer>().sharedMaterial;
            // For a dead viewer the ghost is clearer than for the living, with an alpha of 0.46 to
            // 0.55.
            Assert.InRange(look.GetColor("_BaseColor").a, 0.46f, 0.55f);

            System.AppDomain d = System.AppDomain.CurrentDomain;
            object lit = d.GetData("lycans.candles.inLight");
            // Makes every point count as lit by a candle.
            d.SetData("lycans.candles.inLight", (System.Func<Vector3, bool>)(p => true));
            try
            {
                Game.Run("frames 30");
                Color c = look.GetColor("_BaseColor");
                // In candle light the ghost's colour goes to (0.85, 0.6, 1), within 3 decimals,
                // and its light is turned on.
                Assert.Equal(0f, Vector3.Distance(new Vector3(c.r, c.g, c.b), new Vector3(0.85f, 0.6f, 1f)), 3);
                Assert.True(ghost.GetComponentInChildren<Light>().enabled);
            }
            finally { d.SetData("lycans.candles.inLight", lit); SendBack(); }
        }
    }
}
