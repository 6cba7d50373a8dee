/*
 * Tests the blindness potion mod: its settings and their config-screen ranges, whether Game.Drawn
 * reports its effect, the effect's values read at use time, its translated name, and the dark mask
 * drawn for the local drinker only. Mask picks that mask out as the one 256-texel-wide Texture2D
 * among the drawn textures, or null when none is drawn. Changed settings and the language are put
 * back in finally, since later tests read the same config.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.AveuglementPotion;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class AveuglementTests
    {
        public AveuglementTests() => Game.Start();

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        private static Texture2D Mask() => GUI.Textures.Select(t => t.Value).OfType<Texture2D>().SingleOrDefault(t => t.width == 256);

        [Fact]
        public void DefinesTheEffectReadingItsSettingsAtUseTime()
        {
            // Defaults: off, 15 seconds, 25 % vision left.
            Assert.Equal((false, 15, 25), (Setting<bool>("Active").Value, Setting<int>("DureeSecondes").Value, Setting<int>("VisionPourcent").Value));
            Assert.Equal(new[] { "Durée (s) 1-120", "Vision restante (%) 5-80" },
                ModConfigRegistry.Sections.Single(s => s.ModName == Plugin.Name).Fields.Select(f => f.Label + " " + f.Min + "-" + f.Max));
            // While Active is off the effect is never drawn.
            Assert.False(Game.Drawn("AveuglementEffect"));
            Setting<bool>("Active").Value = true;
            // Set after Active and before the drink: the effect reads the duration when applied,
            // so it lasts 7 s.
            Setting<int>("DureeSecondes").Value = 7;
            try
            {
                Assert.True(Game.Drawn("AveuglementEffect"));
                Game.Drink("Bruno", "AveuglementEffect");
                AveuglementEffect effect = CustomEffect.LiveInstances<AveuglementEffect>().Single();
                Assert.Equal((7f, Effect.EffectType.Negative, new Color(0.15f, 0.15f, 0.2f)), (effect.duration, effect.effectType, effect.color));
            }
            finally { Setting<bool>("Active").Value = false; Setting<int>("DureeSecondes").Value = 15; Game.Cure(); }
        }

        [Fact]
        public void TheNameFollowsTheLanguage()
        {
            var table = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetTable("UI Text", null);
            Assert.Equal("Blindness", Translations.Get("DUCK_EFFECT_AVEUGLEMENT"));
            try
            {
                // Each language must change both the mod's lookup and the game's UI Text table
                // entry.
                foreach (var (language, text) in new[] { ("fr", "Aveuglement"), ("de", "Blindheit"), ("es", "Ceguera"), ("tr", "Körlük"), ("it", "Cecità") })
                {
                    Translations.SetLanguage(language);
                    Assert.Equal(text, Translations.Get("DUCK_EFFECT_AVEUGLEMENT"));
                    Assert.Equal(text, table.GetEntry("DUCK_EFFECT_AVEUGLEMENT").Value);
                }
            }
            finally { Translations.SetLanguage("auto"); }
        }

        [Fact]
        public void TheLocalDrinkerSeesOnlyACircleUntilTheEffectEnds()
        {
            // Cure first, so that no effect left over from another test draws a mask.
            Game.Cure();
            Game.Round();
            // Another player's blindness draws nothing on this screen.
            CustomEffects.Apply("AveuglementEffect", Game.Player("Bruno"), 10f);
            Game.Run("frames 1");
            Assert.Null(Mask());

            CustomEffects.Apply("AveuglementEffect", Game.Player("1"), 2f);
            Game.Run("frames 1");
            Assert.Equal(new Rect(-480f, -900f, 2880f, 2880f), GUI.Textures.Single(t => t.Value == Mask()).Key);
            // 25 % of the screen side is 25 / 150 of the texture: clear within 21 texels of the centre, black past 42.
            Assert.Equal((0f, 0f, 1f), (Mask().GetPixel(128, 128).a, Mask().GetPixel(148, 128).a, Mask().GetPixel(171, 128).a));
            Setting<int>("VisionPourcent").Value = 50;
            try
            {
                Game.Run("frames 1");
                // At 50 % the black edge moves to 50 / 150 of 256, about 85 texels, and the clear
                // disc to about 42, so 40 texels from the centre is now clear.
                Assert.Equal(0f, Mask().GetPixel(168, 128).a);
            }
            finally { Setting<int>("VisionPourcent").Value = 25; }
            // 100 frames outlast the 2 s effect, and the mask is gone.
            Game.Run("frames 100");
            Assert.Null(Mask());

            CustomEffects.Apply("AveuglementEffect", Game.Player("1"), 10f);
            // Death ends the blindness at once, well before its 10 s run out.
            Game.Run("kill 1");
            Assert.Null(Mask());
            Game.Cure();
        }
    }
}
