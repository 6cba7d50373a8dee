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

        /// <summary>A decorative lamp of the scene (no CustomLight) that far from Lantern 1, lit.</summary>
        private static Light Lamp(string name, float metres)
        {
            Light lamp = GameObject.Find(name)?.GetComponent<Light>() ?? new GameObject(name).AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.transform.position = Lantern(1).transform.position + Vector3.forward * metres;
            lamp.enabled = true;
            return lamp;
        }

        /// <summary>A round in daylight, every lantern out, the local player before Lantern 1.</summary>
        private static void Ready()
        {
            Game.Run("state Pregame");
            GameManager.LightingManager.TimeOfDay = 12f;
            Game.Round();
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
            Light near = Lamp("Lamp near", 2.5f), far = Lamp("Lamp far", 4f);
            near.enabled = false;
            Game.Run("interact 1 Lantern 1");
            Assert.True(Lantern(1).active);
            Assert.Equal((true, true), (near.enabled, far.enabled));
            Assert.False(Lantern(2).active);
            Game.Run("interact 1 Lantern 1");
            Assert.Equal((false, false, true), (Lantern(1).active, near.enabled, far.enabled));

            Game.Run("state Pregame", "interact 1 Lantern 1");
            Assert.False(Lantern(1).active); // only while the hunt runs
        }

        [Fact]
        public void EverySwitchOfTheGameIsRecordedNightfallIncluded()
        {
            Ready();
            Game.Clock(17.99f, 18.5f);
            Assert.True(Lantern(3).active);
            Lantern(3).Switch(false);
            Assert.False(Lantern(3).active);
        }

        [Fact]
        public void ALightNearAnUnlitLanternIsKeptDark()
        {
            Ready();
            Light own = Lantern(1).GetComponentInChildren<Light>(true);
            own.enabled = true;
            own.intensity = 1f;
            Game.Run("frames 1");
            Assert.Equal((false, 0f), (own.enabled, own.intensity));
            Lantern(1).Switch(true);
            own.enabled = true;
            Game.Run("frames 1");
            Assert.True(own.enabled);
        }

        [Fact]
        public void TheHostsSettingsShowTheSwitchAndTheRadius()
        {
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == "Lycans Lanterns");
            Assert.Equal("items", section.ChapterId);
            ModConfigField radius = section.Fields.Single();
            Assert.Equal(("Rayon des lumières (m)", 0f, 15f), (radius.Label, radius.Min, radius.Max));
            radius.SetRaw(5f);
            try { Assert.Equal(5f, Game.Config<float>("lycans.lanterns", "Général", "RayonLumieres").Value); }
            finally { radius.SetRaw(3f); }
        }
    }
}
