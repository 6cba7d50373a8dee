using System;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// State of the seasons mod. Other mods read it without depending on it:
    /// weather weights, temperature offset, per-light tint, grass colour.
    /// </summary>
    public static class SeasonHooks
    {
        /// <summary>
        /// These values index Labels, so order and numbering must stay in step.
        /// </summary>
        public const int Spring = 0, Summer = 1, Autumn = 2, Winter = 3;
        /// <summary>Saison posée par-dessus les quatre autres (mod Halloween).</summary>
        public const int Halloween = 4;
        public static readonly string[] Labels = { "Printemps", "Été", "Automne", "Hiver", "Halloween" };

        private const string CurrentKey = "lycans.season.current";
        private const string WeightKey = "lycans.season.weatherWeight";
        private const string TemperatureKey = "lycans.season.temperature";
        private const string GrassKey = "lycans.season.grass";
        private const string LightKey = "lycans.season.light";
        /// <summary>
        /// The overlay's keys: its five functions replace the base season's while its current
        /// season is 0 or more.
        /// </summary>
        private const string OverridePrefix = "lycans.season.override.";

        public static int Current
        {
            get
            {
                Func<int> f = Source(CurrentKey) as Func<int>;
                // -1 means no season mod is loaded, outside the range 0–4.
                return f == null ? -1 : f();
            }
        }

        public static float WeatherWeight(int weatherId)
        {
            Func<int, float> f = Source(WeightKey) as Func<int, float>;
            // Negative weights are clamped to 0; a weight of 1 is the neutral value when no season
            // mod is loaded.
            return f == null ? 1f : Math.Max(0f, f(weatherId));
        }

        public static float TemperatureOffset
        {
            get
            {
                Func<float> f = Source(TemperatureKey) as Func<float>;
                // 0 offset without the mod, so adding it leaves temperatures unchanged.
                return f == null ? 0f : f();
            }
        }

        public static Color Grass
        {
            get
            {
                Func<Color> f = Source(GrassKey) as Func<Color>;
                // Clear (alpha 0) without the mod, so readers can detect that no grass colour is
                // set.
                return f == null ? Color.clear : f();
            }
        }

        /// <summary>Tint to apply on top of a day light (identity when no season mod).</summary>
        public static Color LightTint
        {
            get
            {
                Func<Color> f = Source(LightKey) as Func<Color>;
                return f == null ? Color.white : f();
            }
        }

        /// <summary>
        /// Each getter reads its delegate on every call, so a republished function takes effect at
        /// once.
        /// </summary>
        public static void Publish(Func<int> current, Func<int, float> weight,
            Func<float> temperature, Func<Color> grass, Func<Color> light)
        {
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(WeightKey, weight);
            AppDomain.CurrentDomain.SetData(TemperatureKey, temperature);
            AppDomain.CurrentDomain.SetData(GrassKey, grass);
            AppDomain.CurrentDomain.SetData(LightKey, light);
        }

        /// <summary>
        /// Saison posée par-dessus celle du mod de saisons (Halloween) : tant que son
        /// <paramref name="current"/> rend 0 ou plus, ses cinq fonctions remplacent celles de la
        /// saison de base ; à -1, la saison de base revient.
        /// </summary>
        public static void PublishOverride(Func<int> current, Func<int, float> weight,
            Func<float> temperature, Func<Color> grass, Func<Color> light)
        {
            AppDomain.CurrentDomain.SetData(OverridePrefix + CurrentKey, current);
            AppDomain.CurrentDomain.SetData(OverridePrefix + WeightKey, weight);
            AppDomain.CurrentDomain.SetData(OverridePrefix + TemperatureKey, temperature);
            AppDomain.CurrentDomain.SetData(OverridePrefix + GrassKey, grass);
            AppDomain.CurrentDomain.SetData(OverridePrefix + LightKey, light);
        }

        /// <summary>The overlay's function for this key while the overlay is active, else the base one.</summary>
        private static object Source(string key)
        {
            Func<int> overlay = AppDomain.CurrentDomain.GetData(OverridePrefix + CurrentKey) as Func<int>;
            return overlay != null && overlay() >= 0
                ? AppDomain.CurrentDomain.GetData(OverridePrefix + key)
                : AppDomain.CurrentDomain.GetData(key);
        }
    }
}
