/*
 * Checks the sleepwalker potion mod through the shared Game test driver. The first test covers the
 * config file it writes, its translated name, its effect settings, and whether it is drawn only
 * while Active. The second test shrinks the walk slots and steps one frame at a time. Each frame
 * it checks that the player either stands still or walks in the direction the mod derives from the
 * slot number and the player index. Both tests change shared settings inside try/finally, so later
 * tests still see the defaults.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.SomnambulePotion;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SomnambuleTests
    {
        public SomnambuleTests() => Game.Start();

        /// <summary>
        /// Every setting of this mod sits in the "Général" section under the plugin's Guid. Writing
        /// to Value changes the live setting.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        [Fact]
        public void LoadsItsSettingsAndIsDrawnOnlyWhileActive()
        {
            // The file's defaults must say inactive, a 20 s effect, 6 s slots and 2 s of walking.
            // The later tests depend on these values.
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "lycans.potion.somnambule.cfg"));
            foreach (string line in new[] { "[Général]", "Active = false", "DureeSecondes = 20", "IntervalleSecondes = 6", "MarcheSecondes = 2" })
                Assert.Contains(line, cfg);
            Assert.Equal("Sleepwalker", Translations.Get("DUCK_EFFECT_SOMNAMBULE"));
            Assert.False(Game.Drawn("SomnambuleEffect"));
            // Active is turned on only inside the try, and the finally puts it back. This keeps
            // the potion out of the draw for the other tests.
            Setting<bool>("Active").Value = true;
            try { Assert.True(Game.Drawn("SomnambuleEffect")); }
            finally { Setting<bool>("Active").Value = false; }
            Game.Drink("Bruno", "SomnambuleEffect");
            SomnambuleEffect effect = CustomEffect.LiveInstances<SomnambuleEffect>().Single();
            // The duration comes from DureeSecondes = 20, checked above.
            Assert.Equal((20f, Effect.EffectType.Negative, new Color(0.55f, 0.60f, 0.85f)), (effect.duration, effect.effectType, effect.color));
            Game.Cure();
        }

        [Fact]
        public void TheSleepwalkerWalksAloneAtTheStartOfEachSlot()
        {
            Game.Cure();
            Game.Round();
            PlayerController bruno = Game.Player("Bruno");
            Setting<float>("IntervalleSecondes").Value = 0.5f;   // counts as 1 s
            Setting<float>("MarcheSecondes").Value = 0.4f;
            try
            {
                // The 3 s length lets the loop see the effect running and then see it ended.
                CustomEffects.Apply("SomnambuleEffect", bruno, 3f);
                int walked = 0, stood = 0;
                for (int i = 0; i < 140; i++)
                {
                    Vector3 from = bruno.transform.position;
                    Game.Run("frames 1");
                    Vector3 moved = bruno.transform.position - from;
                    // A slot here lasts 1 s, so inSlot is the fraction of the current second. For
                    // example, t = 3.25 gives slot 3 and inSlot 0.25.
                    float t = LycansGame.Runner.Tick.Raw * LycansGame.Runner.DeltaTime, inSlot = t - Mathf.Floor(t);
                    // With 0.4 s of walking per slot, the player must stand after 0.43. The band
                    // from 0.37 to 0.43 is skipped so a frame that straddles the end of the walk
                    // cannot fail the test.
                    if (!CustomEffect.IsActiveFor<SomnambuleEffect>(bruno) || inSlot > 0.43f) { Assert.Equal(Vector3.zero, moved); stood++; }
                    else if (inSlot < 0.37f)
                    {
                        // Every peer computes the same heading: the slot number times 31, plus the
                        // player index, hashed into [0, 1[ and then scaled to a full turn.
                        float angle = Hash(Mathf.FloorToInt(t) * 31 + bruno.Index) * Mathf.PI * 2f;
                        Vector3 expected = (bruno.transform.forward * Mathf.Sin(angle) + bruno.transform.right * Mathf.Cos(angle)).normalized;
                        Assert.True(Vector3.Angle(expected, moved) < 1f);
                        walked++;
                    }
                }
                // Both counts must exceed 40, so both the walking phase and the standing phase
                // must really occur.
                Assert.True(walked > 40 && stood > 40);
            }
            finally
            {
                Setting<float>("IntervalleSecondes").Value = 6f;
                Setting<float>("MarcheSecondes").Value = 2f;
                Game.Cure();
            }
        }

        /// <summary>The mod's mixing of (slot × 31 + index) to [0, 1[, which every peer computes alike.</summary>
        private static float Hash(int n)
        {
            // The products are meant to wrap around in 32-bit unsigned arithmetic, not
            // overflow-check. The mask keeps the low 24 bits, and dividing by 2^24 gives a value
            // from 0 up to (2^24 − 1)/2^24, which is always below 1.
            unchecked
            {
                uint h = (uint)n * 0x9E3779B1u;
                h = (h ^ (h >> 15)) * 0x85EBCA77u;
                return ((h ^ (h >> 13)) & 0xFFFFFF) / (float)0x1000000;
            }
        }
    }
}
