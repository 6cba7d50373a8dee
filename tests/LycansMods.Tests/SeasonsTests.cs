/*
 * Tests the Seasons plug-in through its config entries, the season stored in the networked
 * SeasonState, the SeasonHooks values other code reads, the admin command and the start-of-match
 * announcement. Most tests run inside Seasons(), which saves three settings, turns seasons on and
 * the Halloween overlay off, then waits one frame before running the test. The finally puts all
 * three settings back even when an assertion throws. Stored holds 0 while nothing is picked, or 1
 * to 4 for a season, which is the hook index plus one.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.Seasons;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SeasonsTests
    {
        public SeasonsTests() => Game.Start();

        private static ConfigEntry<bool> Active => Game.Config<bool>("lycans.seasons", "Général", "Active");
        private static ConfigEntry<int> Choice => Game.Config<int>("lycans.seasons", "Général", "Saison");
        private static SeasonState State => ModNetworkHub.Carrier.GetComponent<SeasonState>();

        /// <summary>Seasons on and Halloween's overlay off (it hides the base season), both put back after.</summary>
        private static void Seasons(Action test)
        {
            ConfigEntry<bool> halloween = Game.Config<bool>("lycans.halloween", "Général", "Active");
            bool active = Active.Value, overlay = halloween.Value;
            int choice = Choice.Value;
            try
            {
                Active.Value = true;
                halloween.Value = false;
                // One frame lets the plug-in react to being switched on before the test body runs.
                Game.Run("frames 1");
                test();
            }
            finally
            {
                Active.Value = active;
                halloween.Value = overlay;
                Choice.Value = choice;
            }
        }

        [Fact]
        public void LoadRegistersSettingsChoiceAndState()
        {
            // By default the plug-in is off and the choice is 0, meaning random.
            Assert.Equal(false, Active.DefaultValue);
            Assert.Equal(0, Choice.DefaultValue);
            // A mark of 0 searches the whole log, so the load message written at startup is found.
            Assert.True(Game.Logged(0, "Lycans Seasons 1.0.1 chargé (actif=False)."));
            Assert.Contains("world:seasons", ModRegistry.AllCapabilities());
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == "Lycans Seasons");
            Assert.Equal("world", section.ChapterId);
            // The Saison field offers "random" first, then the four seasons, matching choice
            // values 0 to 4.
            Assert.Equal(new[] { "Au hasard", "Printemps", "Été", "Automne", "Hiver" }, section.Fields.Single(f => f.Label == "Saison").Options);
            Assert.Contains(typeof(SeasonState).FullName, ModNetworkHub.RegisteredTypeNames);
        }

        [Fact]
        public void RoundStartStoresTheChosenOrARandomSeason() => Seasons(() =>
        {
            Choice.Value = 4;
            int mark = Game.Mark;
            Game.Round();
            // Choice 4 is stored as 4 and logged as winter.
            Assert.Equal(4, State.Stored);
            Assert.True(Game.Logged(mark, "[Seasons] Saison : Hiver."));

            Choice.Value = 0;
            Game.Round();
            // Choice 0 must store a random season between 1 and 4.
            Assert.InRange(State.Stored, 1, 4);

            // Nothing picked yet: the state authority picks at once.
            Choice.Value = 2;
            // Resetting Stored to 0 with choice 2 must make the state authority store 2 within one
            // frame, without waiting for a round.
            State.Stored = 0;
            Game.Run("frames 1");
            Assert.Equal(2, State.Stored);
        });

        [Fact]
        public void HooksGiveTheSeasonsValuesOrNeutralOnes() => Seasons(() =>
        {
            // Stored 3 maps to Autumn, which weights weather kind 3 by 1.8. An unknown kind such
            // as 100 keeps the neutral weight 1.
            State.Stored = 3;
            Assert.Equal(SeasonHooks.Autumn, SeasonHooks.Current);
            Assert.Equal(1.8f, SeasonHooks.WeatherWeight(3));
            Assert.Equal(1f, SeasonHooks.WeatherWeight(100));
            Assert.Equal(-3f, SeasonHooks.TemperatureOffset);
            Assert.Equal(new Color(0.82f, 0.52f, 0.24f, 0.55f), SeasonHooks.Grass);
            Assert.Equal(new Color(1.06f, 0.94f, 0.80f), SeasonHooks.LightTint);

            // Switched off, every hook must fall back to neutral values: season -1, weight 1,
            // offset 0, a clear grass colour and a white light tint.
            Active.Value = false;
            Assert.Equal(-1, SeasonHooks.Current);
            Assert.Equal(1f, SeasonHooks.WeatherWeight(3));
            Assert.Equal(0f, SeasonHooks.TemperatureOffset);
            Assert.Equal(Color.clear, SeasonHooks.Grass);
            Assert.Equal(Color.white, SeasonHooks.LightTint);
        });

        [Fact]
        public void AdminCommandSetsTheSeasonOnTheHostOnly() => Seasons(() =>
        {
            Game.Admin("Printemps");
            Assert.Equal(SeasonHooks.Spring + 1, State.Stored);

            // A command from a client must be ignored, so Stored keeps spring. The finally
            // restores host mode.
            LycansGame.Runner.AsClient = true;
            try { Game.Admin("Hiver"); }
            finally { LycansGame.Runner.AsClient = false; }
            Assert.Equal(SeasonHooks.Spring + 1, State.Stored);
        });

        [Fact]
        public void PlayAnnouncesTheSeasonOncePerMatch() => Seasons(() =>
        {
            Choice.Value = 4;
            Game.Round();
            Game.Run("frames 1");
            Assert.Contains("Saison : Hiver", GUI.Shown);

            // 310 frames (6.2 s) later the announcement must be gone. It must show again after the
            // next round starts.
            Game.Run("frames 310");
            Assert.DoesNotContain("Saison : Hiver", GUI.Shown);

            Game.Round();
            Game.Run("frames 1");
            Assert.Contains("Saison : Hiver", GUI.Shown);
        });
    }
}
