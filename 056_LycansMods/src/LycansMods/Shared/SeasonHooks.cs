using System;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Saisons : indirections publiées par le mod de saisons. Saison : 0..3 = Printemps, Été,
    /// Automne, Hiver.
    /// </summary>
    public static class SeasonHooks
    {
        /// <summary>
        /// Values index Labels, so the constants and the label order must stay in step.
        /// </summary>
        public const int Spring = 0;
        public const int Summer = 1;
        public const int Autumn = 2;
        public const int Winter = 3;

        /// <summary>
        /// Each value is published as a callback under an AppDomain key and evaluated at every
        /// read, so it reflects the current season.
        /// </summary>
        private const string CurrentKey = "lycans.season.current";
        private const string WeightKey = "lycans.season.weatherWeight";
        private const string TemperatureKey = "lycans.season.temperature";
        private const string GrassKey = "lycans.season.grass";
        private const string LightKey = "lycans.season.light";

        public static readonly string[] Labels = { "Printemps", "Été", "Automne", "Hiver" };

        /// <summary>Saison courante 0..3 (-1 si indispo).</summary>
        public static int Current
        {
            get
            {
                Func<int> f = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                // -1 means no seasons mod has published; callers must not index Labels with it.
                return f != null ? f() : -1;
            }
        }

        /// <summary>Poids de cette météo pour la saison courante (1 = neutre, multiplie le tirage).</summary>
        public static float WeatherWeight(int weatherId)
        {
            Func<int, float> f = AppDomain.CurrentDomain.GetData(WeightKey) as Func<int, float>;
            // Negative weights are clamped to 0, so a season can exclude a weather but never
            // produce a negative draw weight.
            return f != null ? Math.Max(0f, f(weatherId)) : 1f;
        }

        /// <summary>Offset de température de la saison — 0 neutre.</summary>
        public static float TemperatureOffset
        {
            get { Func<float> f = AppDomain.CurrentDomain.GetData(TemperatureKey) as Func<float>;
                return f != null ? f() : 0f; }
        }

        /// <summary>Teinte d'herbe propre à la saison (clear = neutre).</summary>
        public static Color Grass
        {
            get { Func<Color> f = AppDomain.CurrentDomain.GetData(GrassKey) as Func<Color>;
                // Clear is the neutral grass tint; with alpha 0 it reads as no tint.
                return f != null ? f() : Color.clear; }
        }

        /// <summary>Teinte de lumière propre à la saison (blanc = neutre).</summary>
        public static Color LightTint
        {
            get { Func<Color> f = AppDomain.CurrentDomain.GetData(LightKey) as Func<Color>;
                return f != null ? f() : Color.white; }
        }

        /// <summary>Installé par le mod de saisons.</summary>
        public static void Publish(
            Func<int> current,
            Func<int, float> weight,
            Func<float> temperature,
            Func<Color> grass,
            Func<Color> light)
        {
            // All five callbacks are replaced together; passing null for one makes its getter fall
            // back to the neutral value.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(WeightKey, weight);
            AppDomain.CurrentDomain.SetData(TemperatureKey, temperature);
            AppDomain.CurrentDomain.SetData(GrassKey, grass);
            AppDomain.CurrentDomain.SetData(LightKey, light);
        }
    }
}
