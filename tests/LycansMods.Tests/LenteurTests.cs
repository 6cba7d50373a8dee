/*
 * Tests the slowness potion effect: its settings, translation, capability and panel fields, and
 * that it is drawn only while active and takes the configured duration. A drinker walks 30 %
 * slower until the effect ends, and a slowdown over 100 % leaves no movement at all. Walk measures
 * the distance covered while holding W for 50 frames.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.LenteurPotion;
using LycansMods.Shared;
using Xunit;

namespace LycansMods.Tests
{
    public class LenteurTests
    {
        public LenteurTests() => Game.Start();

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        /// <summary>How far the local player walks holding W for a second.</summary>
        private static float Walk()
        {
            PlayerController me = Game.Player("1");
            UnityEngine.Vector3 start = me.transform.position;
            // The extra frame after releasing W lets the last movement apply before measuring.
            Game.Run("hold W", "frames 50", "hold W off", "frames 1");
            return (me.transform.position - start).magnitude;
        }

        [Fact]
        public void DefinesTheEffectDrawnOnlyWhileActive()
        {
            Assert.False(Setting<bool>("Active").Value);
            Assert.Equal(12, Setting<int>("DureeSecondes").Value);
            Assert.Equal("Slowness", Translations.Get("DUCK_EFFECT_LENTEUR"));
            Assert.Contains("potion:lenteur", ModRegistry.AllCapabilities());
            Assert.Equal(new[] { "Durée (s)", "Ralentissement (%)" }, ModConfigRegistry.Sections.Single(s => s.ModName == Plugin.Name).Fields.Select(f => f.Label));
            Assert.False(Game.Drawn("LenteurEffect"));
            Setting<bool>("Active").Value = true;
            Setting<int>("DureeSecondes").Value = 5;
            try { Assert.True(Game.Drawn("LenteurEffect")); }
            finally { Setting<bool>("Active").Value = false; }
            Game.Drink("1", "LenteurEffect");
            LenteurEffect effect = CustomEffect.LiveInstances<LenteurEffect>().Single(e => e.EffectPlayer == Game.Player("1").Ref);
            Assert.Equal((5f, "DUCK_EFFECT_LENTEUR", Effect.EffectType.Negative, new UnityEngine.Color(0.45f, 0.35f, 0.2f)), (effect.duration, effect.translateKey, effect.effectType, effect.color));
            // Duration and effects are reset so later tests find the defaults and no live effect.
            Setting<int>("DureeSecondes").Value = 12;
            Game.Cure();
        }

        [Fact]
        public void TheDrinkerWalksSlowerUntilTheEffectEnds()
        {
            Game.Cure();
            Game.Round();
            float normal = Walk();
            CustomEffects.Apply("LenteurEffect", Game.Player("1"), 3f);
            // The default 30 % slowdown leaves 0.7 of the normal distance, to two decimals.
            Assert.Equal(0.7f * normal, Walk(), 2);
            Setting<int>("RalentissementPourcent").Value = 150;
            // At 150 % the speed would go below zero, and the player does not move at all.
            try { Assert.Equal(0f, Walk(), 2); }
            finally { Setting<int>("RalentissementPourcent").Value = 30; }
            // The two slowed walks took 102 frames, so 60 more bring the total past the 3 s
            // duration at 50 frames a second.
            Game.Run("frames 60");
            Assert.Equal(normal, Walk(), 2);
        }
    }
}
