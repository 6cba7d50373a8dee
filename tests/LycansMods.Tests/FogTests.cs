/*
 * Tests how the fog's end distance follows the clock. It runs from its minimum at midnight to its
 * maximum at noon, along a line that depends on the hour's distance from midnight. At night, the
 * local player's role may swap in its own bounds. The constructor stops the clock, so At can set
 * an hour and read the distance after one frame of lighting. Dispose makes player 1 a villager
 * again.
 */
using System;
using System.Linq;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class FogTests : IDisposable
    {
        public FogTests()
        {
            Game.Start();
            Game.Run("state Pregame"); // the clock stands still
        }

        /// <summary>
        /// Any role a test set for player 1 is undone here.
        /// </summary>
        public void Dispose() => ExtendedRoles.Set(Game.Player("1").Index, ExtendedRole.Villager);

        private static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key) => Game.Config<T>("lycans.fog", section, key);

        /// <summary>The fog's end distance at that hour (one frame of lighting).</summary>
        private static float At(float hour)
        {
            Game.Clock(hour);
            return RenderSettings.fogEndDistance;
        }

        private static void Role(ExtendedRole role) => ExtendedRoles.Set(Game.Player("1").Index, role);

        [Fact]
        public void TheFogFollowsTheClockFromMidnightToNoon()
        {
            Role(ExtendedRole.Villager);
            // Default bounds 50 to 200: 6h and 18h both lie six hours from midnight and read 125.
            Assert.Equal(new[] { 50f, 125f, 200f, 125f }, new[] { 0f, 6f, 12f, 18f }.Select(At).ToArray());
            Setting<bool>("Général", "Active").Value = false;
            RenderSettings.fogEndDistance = 123f;
            // With the mod off, a value set on the fog is left as it is.
            try { Assert.Equal(123f, At(6f)); } finally { Setting<bool>("Général", "Active").Value = true; }
        }

        [Fact]
        public void AtNightTheLocalPlayersRoleHasItsOwnRange()
        {
            Role(ExtendedRole.Wolf);
            // Hour 23 is one hour from midnight: 80 + 170 × 1/12, written as 250 − 170 × 11/12.
            Assert.Equal(250f - 170f * 11f / 12f, At(23f), 2);      // Loup 80–250
            // At dusk the bounds are halfway between the two ranges, 65 to 225; hour 21.4 is 2.6 h
            // from midnight, giving 225 − 160 × (1 − 2.6/12).
            Assert.Equal(225f - 160f * 0.7833f, At(21.4f), 1);      // dusk: halfway between 50–200 and 80–250
            Assert.Equal(200f, At(12f));                           // the day keeps the default bounds
            Role(ExtendedRole.Alpha);
            // The Alpha role's own minimum shows at midnight.
            Assert.Equal(90f, At(0f));

            Setting<bool>("Rôle Alpha", "Active").Value = false;
            // Turning the Alpha's own range off brings back the default 50.
            try { Assert.Equal(50f, At(0f)); } finally { Setting<bool>("Rôle Alpha", "Active").Value = true; }
            Game.Run("kill 1");
            // A dead player gets the default range.
            Assert.Equal(50f, At(0f));
            // A new round brings player 1 back to life for the other tests.
            Game.Round(); // alive again
        }

        [Fact]
        public void BoundsStayPositiveAndTheMaximumNeverUnderTheMinimum()
        {
            Role(ExtendedRole.Villager);
            Setting<float>("Défaut", "Min").Value = 300f;
            // A minimum of 300 above the default maximum of 200 makes noon read 300, never under
            // the minimum.
            try { Assert.Equal(300f, At(12f)); } finally { Setting<float>("Défaut", "Min").Value = 50f; }
            Setting<float>("Défaut", "Min").Value = -40f;
            // A negative minimum is clamped to 0.
            try { Assert.Equal(0f, At(0f)); } finally { Setting<float>("Défaut", "Min").Value = 50f; }
        }

        [Fact]
        public void TheHostsSettingsShowTheSwitchAndEveryRangeBoundToItsEntry()
        {
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == "Lycans Fog");
            Assert.Equal("world", section.ChapterId);
            // The panel has 17 fields, and the first five are checked by label and bounds; the
            // bool field shows no bounds.
            Assert.Equal(17, section.Fields.Count);
            Assert.Equal(new[] { "Défaut min 0-500", "Défaut max 0-500", "Alpha : portée propre", "Alpha min 0-500", "Alpha max 0-500" },
                section.Fields.Take(5).Select(f => f.Label + (f.Type == ModConfigFieldType.Bool ? "" : " " + f.Min + "-" + f.Max)));
            section.Fields.Single(f => f.Label == "Loup max").SetRaw(260f);
            // Setting a field's raw value writes through to the config entry it is bound to.
            try { Assert.Equal(260f, Setting<float>("Rôle Loup", "Max").Value); } finally { Setting<float>("Rôle Loup", "Max").Value = 250f; }
            section.SetEnabled(false);
            // Disabling the section turns off the mod's Active entry.
            try { Assert.False(Setting<bool>("Général", "Active").Value); } finally { section.SetEnabled(true); }
        }
    }
}
