/*
 * Tests the Halloween season plug-in through the shared Game harness. Each test runs inside
 * Season, which turns the host's Active setting on and lets one frame pass so the change reaches
 * the synced state. After the body runs, Season restores Active, the message switch and the five
 * weather weights, then forces weather 0. The tests check the season overlay in SeasonHooks, the
 * weather entries in WeatherHooks' registry, the synced HalloweenState, round-start weather draws,
 * the play announcement and the admin commands. Settings are shared statics, so Season's finally
 * block must undo every change a test makes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.Halloween;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class HalloweenTests
    {
        /// <summary>
        /// Config keys of the five season weathers, in id order: the weather with id 110 + i is
        /// tuned by WeightKeys[i], so id 112 reads the key at index 2.
        /// </summary>
        private static readonly string[] WeightKeys = { "NuitDesCitrouilles", "BrumeSpectrale", "OrageMaudit", "PluieDeCendres", "OrageRouge" };

        public HalloweenTests() => Game.Start();

        private static ConfigEntry<bool> Active => Game.Config<bool>("lycans.halloween", "Général", "Active");
        private static ConfigEntry<bool> Messages => Game.Config<bool>("lycans.halloween", "Général", "AfficherMessages");
        /// <summary>
        /// Only ids 110 to 114 are valid; any other id falls outside WeightKeys and throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static ConfigEntry<int> Weight(int id) => Game.Config<int>("lycans.halloween", "Météos", WeightKeys[id - 110]);
        private static HalloweenState State => ModNetworkHub.Carrier.GetComponent<HalloweenState>();
        /// <summary>
        /// Single throws if the registry holds no entry with this id, or more than one, so a
        /// missing or duplicated registration fails the test.
        /// </summary>
        private static Hashtable Entry(int id) => WeatherHooks.Registry().Cast<Hashtable>().Single(e => (int)e["id"] == id);

        /// <summary>The season on (as the host sets it), its settings put back and the sky clear after.</summary>
        private static void Season(Action test)
        {
            // Saved before any change, so the finally block puts back exactly what the test found,
            // whatever earlier tests left.
            bool active = Active.Value, messages = Messages.Value;
            int[] weights = Enumerable.Range(110, 5).Select(id => Weight(id).Value).ToArray();
            try
            {
                Active.Value = true;
                // One frame lets the plug-in pick up the new setting before the test body reads
                // the derived state.
                Game.Run("frames 1");
                test();
            }
            finally
            {
                Active.Value = active;
                Messages.Value = messages;
                for (int i = 0; i < 5; i++) Weight(110 + i).Value = weights[i];
                // Clears any weather a test forced or a round drew; the frame after it lets the
                // reset take effect before the next test starts.
                WeatherHooks.Force(0);
                Game.Run("frames 1");
            }
        }

        [Fact]
        public void SeasonOverlayGivesHalloweenValuesWhileOn() => Season(() =>
        {
            Assert.Equal(SeasonHooks.Halloween, SeasonHooks.Current);
            Assert.Equal(1f, SeasonHooks.WeatherWeight(112));
            Assert.Equal(2f, SeasonHooks.WeatherWeight(100));
            Assert.Equal(0f, SeasonHooks.WeatherWeight(1));
            Assert.Equal(-4f, SeasonHooks.TemperatureOffset);
            Assert.Equal(new Color(0.55f, 0.36f, 0.18f, 0.6f), SeasonHooks.Grass);
            Assert.Equal(new Color(1.06f, 0.84f, 0.72f), SeasonHooks.LightTint);

            // Off: the Seasons plug-in's own values come back (off too here: neutral ones).
            Active.Value = false;
            Game.Run("frames 1");
            // With the season off, the overlay reports -1 as its current season and neutral
            // weights and tint.
            Assert.Equal(-1, SeasonHooks.Current);
            Assert.Equal(1f, SeasonHooks.WeatherWeight(1));
            Assert.Equal(Color.white, SeasonHooks.LightTint);
        });

        [Fact]
        public void RegistersFiveWeathersWeightedWhileOn() => Season(() =>
        {
            Assert.Equal(new object[] { "HalloweenPumpkinNight", "Nuit des citrouilles", 0, true }, new[] { "name", "label", "base", "nightOnly" }.Select(k => Entry(110)[k]));
            Assert.Equal(new object[] { "HalloweenAshRain", "Pluie de cendres", 5, false }, new[] { "name", "label", "base", "nightOnly" }.Select(k => Entry(113)[k]));
            // Base weights in id order: beyond the two entries checked above, 111 has base 3, 112
            // has base 2 and 114 has base 0.
            Assert.Equal(new[] { 0, 3, 2, 5, 0 }, Enumerable.Range(110, 5).Select(id => (int)Entry(id)["base"]));
            var look = (Dictionary<string, float>)Entry(112)["overrides"];
            Assert.Equal((8f, 0.75f, 0.38f, 1f), (look["lightning"], look["flash.r"], look["flash.g"], look["flash.b"]));

            // While the season is on, the weight callback reads the config live, so 40 set here is
            // returned at once.
            Weight(111).Value = 40;
            Assert.Equal(40, ((Func<int>)Entry(111)["weight"])());
            Active.Value = false;
            Game.Run("frames 1");
            // Once the season is off, the callback returns 0 whatever the setting holds, which
            // keeps these weathers out of the draw.
            Assert.Equal(0, ((Func<int>)Entry(111)["weight"])());
        });

        [Fact]
        public void RoundStartForcesADrawnHalloweenWeather() => Season(() =>
        {
            // Leaves 110 and 113 as the only weathers with a configured weight of 50; the second
            // round shows the draw reacting to 113 dropping to 0.
            foreach (int id in Enumerable.Range(110, 5)) Weight(id).Value = id == 113 || id == 110 ? 50 : 0;
            Game.Round();
            Assert.Equal(113, WeatherHooks.Current);

            Weight(113).Value = 0;
            Game.Round();
            Assert.Equal(111, WeatherHooks.Current);
        });

        [Fact]
        public void EveryPeerReadsTheHostsSetting() => Season(() =>
        {
            Assert.True(State.Active);
            // Runs as a non-host peer: changing the local setting must not switch the season
            // there, because clients follow the host's synced value.
            LycansGame.Runner.AsClient = true;
            try
            {
                Active.Value = false;
                Game.Run("frames 1");
                Assert.True(Plugin.Active);
            }
            finally { LycansGame.Runner.AsClient = false; }
            // Back as host, this frame applies the host's own Active = false, which every peer
            // then reads.
            Game.Run("frames 1");
            Assert.False(Plugin.Active);
        });

        [Fact]
        public void FirstPlayFrameAnnouncesTheSeasonUnlessMessagesAreOff() => Season(() =>
        {
            // The announcement shows on the first play frame of a round and is gone 310 frames
            // later.
            Game.Round();
            Game.Run("frames 1");
            Assert.Contains("Saison : Halloween", GUI.Shown);
            Game.Run("frames 310");
            Assert.DoesNotContain("Saison : Halloween", GUI.Shown);

            // With messages off, a fresh round shows no announcement.
            Messages.Value = false;
            Game.Round();
            Game.Run("frames 1");
            Assert.DoesNotContain("Saison : Halloween", GUI.Shown);
        });

        [Fact]
        public void AdminForcesAWeatherOrFlipsTheSeason() => Season(() =>
        {
            Active.Value = false;
            Game.Run("frames 1");
            // Forcing a weather from the admin menu also turns the season on, both in config and
            // in the synced state, and 114 is the forced weather.
            Game.Admin("Météo : Orage rouge");
            Assert.True(Active.Value);
            Assert.True(State.Active);
            Assert.Equal(114, WeatherHooks.Current);

            // Bats' menu above has a command of the same label: the menu's entry is run as the menu runs it.
            var commands = (List<object[]>)AppDomain.CurrentDomain.GetData("lycans.mods.admin.commands");
            ((Action)commands.Single(c => (string)c[0] == "Halloween" && (string)c[1] == "Activer / couper")[2])();
            Assert.False(Active.Value);
            Assert.False(State.Active);
        });
    }
}
