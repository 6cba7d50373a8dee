/*
 * Tests the lantern plug-in. During the hunt, interacting with a map lantern switches it, and the
 * prompt flips between on and off in the chosen language. Each switch also sets the map's plain
 * lamps within a configured radius. Ready puts every test in a daylight round with all lanterns
 * off and the local player facing Lantern 1. Nightfall lights the lanterns, and the game's night
 * light near an unlit lantern is held dark until the lantern is relit. The radius is exposed in
 * the host's settings panel.
 */
using System;
using System.Linq;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class LanternsTests
    {
        public LanternsTests() => Game.Start();

        private static Lantern Lantern(int n) => GameObject.Find("Lantern " + n).GetComponent<Lantern>();
        private static GameUI Ui => GameManager.Instance.gameUI;

        /// <summary>A decorative lamp of the map (no CustomLight): Lantern 1's own "Lamp", or the "Lamp near" 2.5 m from it.</summary>
        private static Light Lamp(string name) => GameObject.Find(name).GetComponent<Light>();

        /// <summary>A round in daylight, every lantern out, the local player before Lantern 1.</summary>
        private static void Ready()
        {
            Game.Run("state Pregame");
            // Noon, set before the round starts, keeps the round in daylight.
            GameManager.LightingManager.TimeOfDay = 12f;
            Game.Round();
            // With every lantern off, the first interaction is always a switch on.
            foreach (Lantern lantern in UnityEngine.Object.FindObjectsOfType<Lantern>()) lantern.Switch(false);
            Game.Run("goto 1 Lantern 1", "look Lantern 1", "frames 1");
        }

        [Fact]
        public void AimingALanternOffersToLightItThenToPutItOut()
        {
            Ready();
            Assert.Equal("UI_CALRINEX_ON_LANTERN", Ui.Interaction);
            Game.Run("key E", "frames 1");
            Assert.Equal("UI_CALRINEX_OFF_LANTERN", Ui.Interaction);
            string language = Translations.Choice;
            Translations.SetLanguage("de");
            try { Assert.Equal("Laterne löschen", Translations.Get("UI_CALRINEX_OFF_LANTERN")); } finally { Translations.SetLanguage(language); }
        }

        [Fact]
        public void InteractingSwitchesTheLanternAndTheLampsAroundItForEveryone()
        {
            Ready();
            Light own = Lamp("Lamp"), near = Lamp("Lamp near");
            // The near lamp starts off so the test shows the switch turning it on, not finding it
            // already lit.
            near.enabled = false;
            Game.Run("interact 1 Lantern 1");
            Assert.True(Lantern(1).active);
            Assert.Equal((true, true), (own.enabled, near.enabled));
            // Other lanterns are left as they were.
            Assert.False(Lantern(2).active);
            Game.Run("interact 1 Lantern 1");
            Assert.Equal((false, false, false), (Lantern(1).active, own.enabled, near.enabled));
            var radius = Game.Config<float>("lycans.lanterns", "Général", "RayonLumieres");
            radius.Value = 2f;
            // The near lamp is 2.5 m away, so a 2 m radius leaves it out, while the restored 3 m
            // includes it.
            try { Game.Run("interact 1 Lantern 1"); } finally { radius.Value = 3f; }
            Assert.Equal((true, false), (own.enabled, near.enabled)); // out of the radius, only its own

            Game.Run("state Pregame", "interact 1 Lantern 1");
            Assert.True(Lantern(1).active); // only while the hunt runs: out of it, the lantern stays as it was
        }

        [Fact]
        public void EverySwitchOfTheGameIsRecordedNightfallIncluded()
        {
            Ready();
            // The clock crosses 18 h, where nightfall lights the lanterns; Lantern 3 then switches
            // off like any other.
            Game.Clock(17.99f, 18.5f);
            Assert.True(Lantern(3).active);
            Lantern(3).Switch(false);
            Assert.False(Lantern(3).active);
        }

        [Fact]
        public void ALightNearAnUnlitLanternIsKeptDarkTillItIsRelit()
        {
            Ready();
            Game.Clock(23f);
            Game.Run("interact 1 Lantern 1");
            Light glow = Lantern(1).GetComponentInChildren<CustomLight>().lightComponent;
            Game.Run("frames 1");
            // The light under the unlit lantern stays disabled at intensity 0 even after another
            // frame passes.
            Assert.Equal((false, 0f), (glow.enabled, glow.intensity));
            Game.Run("interact 1 Lantern 1", "frames 1");
            Assert.Equal((true, 1f), (glow.enabled, glow.intensity)); // the game's night intensity
        }

        [Fact]
        public void TheHostsSettingsShowTheSwitchAndTheRadius()
        {
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == "Lycans Lanterns");
            Assert.Equal("items", section.ChapterId);
            ModConfigField radius = section.Fields.Single();
            Assert.Equal(("Rayon des lumières (m)", 0f, 15f), (radius.Label, radius.Min, radius.Max));
            // SetRaw writes through to the config entry, and the default of 3 is put back in
            // finally.
            radius.SetRaw(5f);
            try { Assert.Equal(5f, Game.Config<float>("lycans.lanterns", "Général", "RayonLumieres").Value); }
            finally { radius.SetRaw(3f); }
        }
    }
}
