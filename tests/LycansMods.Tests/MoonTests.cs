/*
 * Tests the moon phase mod. Moon turns the mod on for a test and restores Active, Phase and the
 * darkness setting afterwards. The phase lives both in config and in MoonState.Stored on the
 * network carrier, which holds the phase plus one. The authority copies config into Stored each
 * frame, and clients read MoonHooks.Phase from Stored. Nightfall advances the phase through eight
 * values. The admin commands and the config panel write the same state.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.Moon;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class MoonTests
    {
        public MoonTests() => Game.Start();

        private static ConfigEntry<bool> Active => Game.Config<bool>("lycans.moon", "Général", "Active");
        private static ConfigEntry<int> Phase => Game.Config<int>("lycans.moon", "Général", "Phase");
        /// <summary>
        /// The darkness percentage at new moon. Other phases scale it down, reaching 0 at phase 4.
        /// </summary>
        private static ConfigEntry<int> Darkness => Game.Config<int>("lycans.moon", "Général", "ObscuriteNouvelleLunePourcent");
        private static MoonState State => ModNetworkHub.Carrier.GetComponent<MoonState>();

        /// <summary>The moon on, its phase and darkness put back after.</summary>
        private static void Moon(Action test)
        {
            bool active = Active.Value;
            int phase = Phase.Value, darkness = Darkness.Value;
            try
            {
                Active.Value = true;
                test();
            }
            finally
            {
                Active.Value = active;
                Phase.Value = phase;
                Darkness.Value = darkness;
            }
        }

        [Fact]
        public void NightfallMovesToTheNextPhaseAndKeepsIt() => Moon(() =>
        {
            Game.Round();
            Phase.Value = 7;
            int mark = Game.Mark;
            // From noon to 19 counts as a nightfall.
            Game.Clock(12f, 19f);
            // Phase 7 wraps to 0 at nightfall, and Stored becomes 0 + 1.
            Assert.Equal(0, Phase.Value);
            Assert.Equal(1, State.Stored);
            Assert.True(Game.Logged(mark, "[Moon] Phase : Nouvelle lune."));

            // Not in the pre-game, nor with the mod off.
            Game.Run("state Pregame");
            // Nightfall in the pre-game, and nightfall during play with the mod off, leave the
            // phase at 0.
            Game.Clock(12f, 19f);
            Active.Value = false;
            Game.Run("state Play");
            Game.Clock(12f, 19f);
            Assert.Equal(0, Phase.Value);
        });

        [Fact]
        public void StateAuthorityReassertsTheConfigPhase() => Moon(() =>
        {
            Phase.Value = 3;
            State.Stored = 0;
            Game.Run("frames 1");
            // Phase 3 is written as 4 within one frame, even after Stored was cleared to 0.
            Assert.Equal(4, State.Stored);

            Phase.Value = 12;
            Game.Run("frames 1");
            // Phase 12 is held to the last phase, 7, so Stored is 8.
            Assert.Equal(8, State.Stored);

            // A peer without authority reads the replicated phase, not its own config.
            LycansGame.Runner.AsClient = true;
            try
            {
                Phase.Value = 1;
                Game.Run("frames 1");
                // The client ignores its config value of 1 and reads 8 − 1 = 7 from Stored.
                Assert.Equal(7, MoonHooks.Phase);
            }
            finally { LycansGame.Runner.AsClient = false; }
        });

        [Fact]
        public void HooksGiveThePhaseAndItsDarkness() => Moon(() =>
        {
            Darkness.Value = 75;
            Phase.Value = 0;
            Game.Run("frames 1");
            Assert.Equal(0, MoonHooks.Phase);
            // At phase 0 the full 75 % applies: 0.75.
            Assert.Equal(0.75f, MoonHooks.Darkness, 4);

            Phase.Value = 2;
            Game.Run("frames 1");
            // Phase 2 is halfway to full moon: 0.75 × 0.5^1.5 ≈ 0.2652.
            Assert.Equal(0.75f * Mathf.Pow(0.5f, 1.5f), MoonHooks.Darkness, 4);

            Phase.Value = 4;
            Game.Run("frames 1");
            Assert.Equal(0f, MoonHooks.Darkness, 4);

            Active.Value = false;
            // With the mod off there is no phase (-1) and no darkness, without waiting a frame.
            Assert.Equal(-1, MoonHooks.Phase);
            Assert.Equal(0f, MoonHooks.Darkness);
        });

        [Fact]
        public void NightAnnouncesAChangedPhaseOnly() => Moon(() =>
        {
            Phase.Value = 5;
            Game.Run("state Pregame", "frames 1", "state Play", "frames 1");
            // Phase 5 set before the round is not announced, because nightfall has not changed it.
            Assert.DoesNotContain("Cette nuit : Gibbeuse décroissante", GUI.Shown);

            Game.Clock(12f, 19f);
            Game.Run("frames 1");
            // Nightfall moves it to 6, which is announced the next frame.
            Assert.Contains("Cette nuit : Dernier quartier", GUI.Shown);
        });

        [Fact]
        public void AdminAndConfigPanelSetThePhase() => Moon(() =>
        {
            Game.Admin("Nouvelle lune");
            Assert.Equal(0, Phase.Value);
            Game.Admin("Phase suivante");
            // "Phase suivante" from new moon gives phase 1, stored as 2.
            Assert.Equal(1, State.Stored - 1);
            Game.Admin("Pleine lune");
            Assert.Equal(4, Phase.Value);

            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == "Lycans Moon");
            ModConfigField choice = section.Fields.Single(f => f.Label == "Phase actuelle");
            Assert.Equal(MoonHooks.Labels, choice.Options);
            // The choice field takes a raw float index: 6 gives phase 6, stored as 7.
            choice.SetRaw(6f);
            Assert.Equal(7, State.Stored);
            ModConfigField darkness = section.Fields.Single(f => f.Label == "Obscurité à la nouvelle lune (%)");
            Assert.Equal((0f, 100f), (darkness.Min, darkness.Max));
        });
    }
}
