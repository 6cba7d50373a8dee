/*
 * Tests the mist potion mod: its settings, its translations, its section in the shared mod menu,
 * the effect it puts on a player and the smoke trail tied to that effect. Each test cures active
 * effects and resets any setting it changes in a finally block or at its end, so later tests start
 * from the defaults.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.BrumePotion;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class BrumeTests
    {
        public BrumeTests() => Game.Start();

        /// <summary>
        /// Every setting of this mod lives in the Général section of its config.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        /// <summary>
        /// Trails are found by name among all particle systems in the scene, so a destroyed trail
        /// simply drops out of the result.
        /// </summary>
        private static ParticleSystem[] Trails() => Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == "BrumeTrail").ToArray();

        [Fact]
        public void LoadsTheEffectWithItsSettingsAndTexts()
        {
            Assert.False(Setting<bool>("Active").Value);
            Assert.Equal((20, 100, 12), (Setting<int>("DureeSecondes").Value, Setting<int>("DensitePourcent").Value, Setting<int>("DureeFumeeSecondes").Value));
            Assert.Equal("Mist", Translations.Get("DUCK_EFFECT_BRUME"));
            Assert.Equal("Mist", UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetTable("UI Text", null).GetEntry("DUCK_EFFECT_BRUME").Value);
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == Plugin.Name);
            Assert.Equal("potions", section.ChapterId);
            // Each field is shown with its label and its Min and Max bounds, in menu order;
            // Fields[1] is the density field used below.
            Assert.Equal(new[] { "Durée (s) 1-120", "Densité (%) 10-300", "Durée de la fumée (s) 2-30" }, section.Fields.Select(f => f.Label + " " + f.Min + "-" + f.Max));
            Assert.False(Game.Drawn("BrumeEffect"));
            section.SetEnabled(true);
            try { Assert.True(Setting<bool>("Active").Value && Game.Drawn("BrumeEffect")); }
            finally { section.SetEnabled(false); }
            // SetRaw takes a float and stores it in the integer entry, so 250f becomes 250.
            section.Fields[1].SetRaw(250f);
            Assert.Equal(250, Setting<int>("DensitePourcent").Value);
            Setting<int>("DensitePourcent").Value = 100;
        }

        [Fact]
        public void TheEffectOnAPlayerIsGreyNeutralAndRunsOnItsTimer()
        {
            // Curing first clears any effect left over from another test, so Single finds exactly
            // one instance.
            Game.Cure();
            Game.Round();
            PlayerController bruno = Game.Player("Bruno");
            Game.Drink("Bruno", "BrumeEffect");
            BrumeEffect effect = CustomEffect.LiveInstances<BrumeEffect>().Single();
            Assert.Equal(("DUCK_EFFECT_BRUME", Effect.EffectType.Neutral, 20f), (effect.translateKey, effect.effectType, effect.duration));
            Assert.Equal(new Color(0.75f, 0.75f, 0.75f), effect.color);
            Assert.True(CustomEffect.IsActiveFor<BrumeEffect>(bruno));
            Game.Cure();
            Assert.False(CustomEffect.IsActiveFor<BrumeEffect>(bruno));
        }

        [Fact]
        public void ATrailFollowsTheHeadThenFadesAfterTheEffect()
        {
            Game.Cure();
            Game.Round();
            PlayerController bruno = Game.Player("Bruno");
            Setting<int>("DensitePourcent").Value = 200;
            Setting<int>("DureeFumeeSecondes").Value = 2;
            try
            {
                // With the player scaled by 2, the trail sits 3.2 above the player's position and
                // 0.5 behind along forward.
                bruno.transform.localScale = Vector3.one * 2f;
                CustomEffects.Apply("BrumeEffect", bruno, 30f);
                Game.Run("frames 2");
                ParticleSystem trail = Trails().Single();
                Assert.Equal(bruno.transform.position + Vector3.up * 3.2f - bruno.transform.forward * 0.5f, trail.transform.position);
                // At 200 % density and a 2 s smoke setting, the trail emits 3 particles per second
                // and 20 per unit moved, and each particle lives 2 s.
                Assert.Equal((3f, 20f, 2f), (trail.emission.rateOverTime.constantMax, trail.emission.rateOverDistance.constantMax, trail.main.startLifetime.constantMax));
                // World space leaves released smoke where it was emitted instead of dragging it
                // along with the head.
                Assert.Equal(ParticleSystemSimulationSpace.World, trail.main.simulationSpace);

                // Effect over: no new smoke, the smoke let out stays until the object goes, 2.5 s later.
                Game.Cure();
                // After 110 frames the system still exists but has stopped playing; after 20 more
                // frames it has been destroyed.
                Game.Run("frames 110");
                Assert.True(trail != null && !trail.isPlaying);
                Game.Run("frames 20");
                Assert.True(trail == null);

                CustomEffects.Apply("BrumeEffect", bruno, 30f);
                Game.Run("frames 1");
                Assert.Single(Trails());
                // Death ends the trail as well: 130 frames after the kill, none is left.
                Game.Run("kill Bruno", "frames 130");
                Assert.Empty(Trails());
            }
            finally
            {
                // The scale and the two settings go back to their defaults even if an assertion
                // fails.
                bruno.transform.localScale = Vector3.one;
                Setting<int>("DensitePourcent").Value = 100;
                Setting<int>("DureeFumeeSecondes").Value = 12;
                Game.Cure();
            }
        }
    }
}
