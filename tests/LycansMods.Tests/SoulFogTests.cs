/*
 * Tests the Soul Fog mod. The host records where each villager died and which way the killer
 * stood. At nightfall the fog may be scheduled, and while it lasts each recorded death appears as
 * a ghost. The state is read from the SoulState component on the shared network carrier. The
 * helpers build a daytime round with one known death, so the tests can control the clock and the
 * kill geometry. Settings changed in a test are put back in finally blocks to their defaults.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.SoulFogMod;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SoulFogTests
    {
        public SoulFogTests() => Game.Start();

        private static SoulState S => ModNetworkHub.Carrier.GetComponent<SoulState>();
        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);
        /// <summary>
        /// Player "1" is the local player. It is left out together with wolves, so the indexes
        /// below always pick other villagers.
        /// </summary>
        private static PlayerController[] Villagers => LycansGame.Players.Where(p => p != Game.Player("1") && p.Role != PlayerController.PlayerRole.Wolf).ToArray();
        private static string Name(PlayerController p) => p.PlayerData.Username.ToString();

        /// <summary>A round that starts in daytime, so that setting the clock to nightfall is no dawn.</summary>
        private static void DayRound()
        {
            Game.Run("state Pregame");
            // Noon is set so that a later jump to 17.99 crosses nightfall and not dawn.
            GameManager.LightingManager.TimeOfDay = 12f;
            // The pre-game lasts long enough for the ghosts of an earlier fog to fade (1.25 s).
            Game.Run("frames 70", "state Play");
        }

        /// <summary>A round where the first villager died at (10, 0, 10), his killer standing east of him.</summary>
        private static PlayerController RoundWithADeath()
        {
            DayRound();
            PlayerController victim = Villagers[0], killer = Villagers[1];
            victim.transform.position = new Vector3(10, 0, 10);
            // The killer stands 5 m along +x. Seen from the victim, that is a yaw of 90°, which
            // the tests expect later.
            killer.transform.position = new Vector3(15, 0, 10);
            Game.Run("kill " + Name(victim) + " " + Name(killer));
            return victim;
        }

        [Fact]
        public void TheHostRecordsWhereEachVictimFellAndWhereFromOnce()
        {
            PlayerController victim = RoundWithADeath(), other = Villagers[2], killer = Villagers[1];
            Assert.True(S.Has(victim.Index));
            Assert.Equal(new Vector3(10, 0, 10), S.Where(victim.Index));
            // The second argument of Assert.Equal is the number of decimal places, so the yaw must
            // be 90 to two places.
            Assert.Equal(90f, S.KillerYaw(victim.Index), 2);

            Game.Run("kill " + Name(victim) + " 1");                      // a corpse changes nothing
            other.transform.position = killer.transform.position + new Vector3(0.05f, 0, 0);
            // The killer is only 0.05 m away from the second victim, which gives no usable
            // direction. The yaw is then stored as −999. The first victim's record must also stay
            // unchanged after the repeated kill.
            Game.Run("kill " + Name(other) + " " + Name(killer));       // killer too close to tell
            Assert.Equal(90f, S.KillerYaw(victim.Index), 2);
            Assert.Equal(-999f, S.KillerYaw(other.Index));
        }

        [Fact]
        public void AtNightfallTheFogIsScheduledAndRises()
        {
            Setting<bool>("Active").Value = true;
            Setting<bool>("SeulementHalloween").Value = false;
            Setting<int>("ChanceParNuit").Value = 100;
            try
            {
                RoundWithADeath();
                // 17.99 is just before nightfall, so the next 5 frames cross it.
                GameManager.LightingManager.TimeOfDay = 17.99f;
                Game.Run("frames 5");
                float night = Time.time;
                int mark = Game.Mark;
                while (!Game.Logged(mark, "[SoulFog] Le Brouillard des âmes se lève.") && Time.time < night + 61f) Game.Run("frames 25");
                Assert.InRange(Time.time - night, 15f, 61f);
                // The window is measured against the default of 25 s. It allows for the up to 25
                // frames of polling that pass before the check.
                Assert.InRange(S.Until - GameManager.Instance.Runner.SimulationTime, 24.4f, 25.01f);   // DureeSecondes
            }
            finally
            {
                Setting<bool>("Active").Value = false;
                Setting<bool>("SeulementHalloween").Value = true;
                Setting<int>("ChanceParNuit").Value = 40;
            }
        }

        [Fact]
        public void RaisedByTheAdminTheDeadShowAsGhostsThenFade()
        {
            PlayerController victim = RoundWithADeath();
            Setting<int>("DureeSecondes").Value = 5;
            try
            {
                // "Le lever maintenant" in the F10 panel raises the fog straight away. The next
                // assertion shows that it also turns Active on, which is why the finally turns it
                // off again.
                Game.Run("key F10", "click Le lever maintenant", "key Escape", "frames 2");
                Assert.True(Setting<bool>("Active").Value);
                Assert.Contains(GUI.Shown, t => t.StartsWith(Translations.Text("Le Brouillard des âmes se lève", "The Soul Fog rises")));
                Assert.Contains(AudioManager.Instance.GetComponentsInChildren<AudioSource>(),
                    s => s.name == "SOUL_FOG" && s.outputAudioMixerGroup == AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.MAP));

                GameObject soul = GameObject.Find("Soul");
                // The ghost stands where the victim fell and faces the killer, at the same 90°
                // recorded above.
                Assert.Equal(new Vector3(10, 0, 10), soul.transform.position);
                Assert.Equal(90f, soul.transform.eulerAngles.y, 2);
                Assert.Equal(Name(victim), soul.GetComponentInChildren<TMPro.TextMeshPro>().text);
                Assert.NotNull(soul.transform.Find("Mist").GetComponent<ParticleSystem>());
                // The ghost must have no collider, so players can pass through it.
                Assert.Empty(soul.GetComponentsInChildren<Collider>());
                AudioSource moan = soul.GetComponent<AudioSource>();
                Assert.True(moan.clip.name == "SOUL_MOAN" && moan.loop && moan.isPlaying);

                // With DureeSecondes set to 5, the ghost must be gone within 500 frames, after the
                // fog ends and its fade finishes.
                Game.Run("frames 500");
                Assert.Null(GameObject.Find("Soul"));
            }
            finally { Setting<bool>("Active").Value = false; Setting<int>("DureeSecondes").Value = 25; }
        }

        [Fact]
        public void WithoutADeadTheFogStaysDownAndRoundsStartClear()
        {
            RoundWithADeath();
            // A new round must clear both the fog end time and every recorded death.
            Game.Round();
            Assert.Equal(0f, S.Until);
            Assert.DoesNotContain(LycansGame.Players, p => S.Has(p.Index));

            int mark = Game.Mark;
            Game.Run("key F10", "click Le lever maintenant", "key Escape", "frames 2");
            // Pressing the raise button turns Active on, so it is turned off before the log is
            // checked. No fog rises, because the new round has no dead.
            Setting<bool>("Active").Value = false;
            Assert.True(Game.Logged(mark, "[SoulFog] Aucun mort : le brouillard ne se lève pas."));
        }
    }
}
