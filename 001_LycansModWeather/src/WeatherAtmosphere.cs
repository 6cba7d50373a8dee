/*
 * Stores the five sky colours at a set of time keys and blends them for any hour. Load builds a
 * flat name-to-float dictionary from built-in rows, overrides entries from a JSON file when one
 * exists, and publishes the dictionary and the key count as AppDomain data. Values calls Load
 * lazily on first access. Evaluate finds the segment that holds the hour and smoothsteps between
 * its two keys, wrapping past midnight. Overcast does not use the keys; it pulls a colour toward a
 * cool, darkened grey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.Weather
{
    /// <summary>
    /// Les 5 couleurs du ciel (zénith, horizon, soleil, ambiante, nuages), éditables dans
    /// Assets/weather/weather_atmosphere.json (noms "k<i>.time" et "k<i>.<couleur>.<r|g|b>").
    /// Interpolées selon l'heure ; déformées ensuite par la météo.
    /// </summary>
    internal static class WeatherAtmosphere
    {
        public const string RelativePath = "Assets/weather/weather_atmosphere.json";
        /// <summary>
        /// AppDomain slot where Load publishes the dictionary; the same name with ".count" holds
        /// the key count.
        /// </summary>
        private const string PublishKey = "lycans.weather.atmosphere";

        /// <summary>
        /// The order fixes where each channel sits in a default row, at three floats per channel
        /// after the hour.
        /// </summary>
        public static readonly string[] Channels = { "zenith", "horizon", "sun", "ambient", "cloud" };

        // Heure de chaque clé puis zenith/horizon/sun/ambient/cloud en r,g,b (0..1).
        private static readonly float[][] Defaults =
        {
            K(0f, 0.050f, 0.140f, 0.170f, 0.100f, 0.270f, 0.300f, 0.250f, 0.400f, 0.450f, 0.100f, 0.200f, 0.230f, 0.070f, 0.180f, 0.210f),
            K(4.5f, 0.050f, 0.140f, 0.170f, 0.100f, 0.270f, 0.300f, 0.250f, 0.400f, 0.450f, 0.100f, 0.200f, 0.230f, 0.070f, 0.180f, 0.210f),
            K(5.5f, 0.130f, 0.140f, 0.300f, 0.450f, 0.350f, 0.600f, 0.600f, 0.450f, 0.700f, 0.250f, 0.220f, 0.350f, 0.350f, 0.300f, 0.500f),
            K(6.0f, 0.300f, 0.350f, 0.550f, 0.950f, 0.600f, 0.650f, 1.000f, 0.600f, 0.500f, 0.450f, 0.380f, 0.450f, 0.950f, 0.700f, 0.700f),
            K(8.0f, 0.450f, 0.600f, 0.780f, 1.000f, 0.820f, 0.620f, 1.000f, 0.850f, 0.650f, 0.620f, 0.620f, 0.600f, 1.000f, 0.920f, 0.820f),
            K(9.5f, 0.420f, 0.620f, 0.780f, 0.820f, 0.900f, 0.940f, 1.000f, 0.970f, 0.920f, 0.700f, 0.760f, 0.800f, 1.000f, 1.000f, 1.000f),
            K(15.5f, 0.420f, 0.620f, 0.780f, 0.820f, 0.900f, 0.940f, 1.000f, 0.970f, 0.920f, 0.700f, 0.760f, 0.800f, 1.000f, 1.000f, 1.000f),
            K(16.8f, 0.450f, 0.600f, 0.750f, 1.000f, 0.850f, 0.620f, 1.000f, 0.850f, 0.600f, 0.700f, 0.660f, 0.580f, 1.000f, 0.930f, 0.800f),
            K(17.6f, 0.550f, 0.500f, 0.600f, 1.000f, 0.620f, 0.350f, 1.000f, 0.600f, 0.300f, 0.620f, 0.480f, 0.400f, 1.000f, 0.700f, 0.500f),
            K(18.0f, 0.400f, 0.320f, 0.550f, 0.950f, 0.550f, 0.620f, 0.950f, 0.500f, 0.550f, 0.450f, 0.350f, 0.420f, 0.850f, 0.550f, 0.650f),
            K(20.0f, 0.150f, 0.150f, 0.350f, 0.450f, 0.380f, 0.620f, 0.400f, 0.350f, 0.600f, 0.220f, 0.200f, 0.320f, 0.300f, 0.280f, 0.450f),
            K(21.0f, 0.080f, 0.150f, 0.250f, 0.150f, 0.300f, 0.360f, 0.250f, 0.350f, 0.450f, 0.120f, 0.200f, 0.250f, 0.100f, 0.200f, 0.250f),
            K(22.0f, 0.050f, 0.140f, 0.170f, 0.100f, 0.270f, 0.300f, 0.250f, 0.400f, 0.450f, 0.100f, 0.200f, 0.230f, 0.070f, 0.180f, 0.210f)
        };

        /// <summary>
        /// Only lets each default row be written as an argument list; the array is returned as
        /// given.
        /// </summary>
        private static float[] K(params float[] v) => v;

        private static Dictionary<string, float> _values;
        /// <summary>
        /// Always set to the number of default rows. The file can change values but cannot add
        /// keys, because unknown names are ignored.
        /// </summary>
        public static int KeyCount { get; private set; }

        public static Dictionary<string, float> Values
        {
            get
            {
                if (_values == null) Load();
                return _values;
            }
        }

        /// <summary>Charge les couleurs d'après Assets/weather/weather_atmosphere.json.</summary>
        public static void Load()
        {
            // The dictionary is rebuilt from scratch on each call, so calling Load again rereads
            // the file.
            _values = new Dictionary<string, float>();
            KeyCount = Defaults.Length;
            for (int k = 0; k < Defaults.Length; k++)
            {
                float[] row = Defaults[k];
                _values["k" + k + ".time"] = row[0];
                for (int c = 0; c < Channels.Length; c++)
                {
                    // Row layout: index 0 holds the hour, then r, g, b for each channel. Example:
                    // horizon (c = 1) reads indices 4, 5 and 6.
                    _values["k" + k + "." + Channels[c] + ".r"] = row[1 + c * 3];
                    _values["k" + k + "." + Channels[c] + ".g"] = row[2 + c * 3];
                    _values["k" + k + "." + Channels[c] + ".b"] = row[3 + c * 3];
                }
            }

            string path = ModFiles.Resolve(RelativePath);
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    foreach (JProperty prop in JObject.Parse(File.ReadAllText(path)).Properties())
                    {
                        // Only names that already exist are overridden, and only with numeric
                        // values; anything else is ignored.
                        if (!_values.ContainsKey(prop.Name)) continue;
                        if (prop.Value.Type == JTokenType.Float || prop.Value.Type == JTokenType.Integer)
                        {
                            _values[prop.Name] = prop.Value.Value<float>();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A read or parse failure only logs a warning and keeps the built-in values.
                Log.Warning($"[Weather] Lecture de {RelativePath} impossible : {e.Message}");
            }
            // Published even when there is no file, so readers of the AppDomain data always get a
            // full set.
            AppDomain.CurrentDomain.SetData(PublishKey, _values);
            AppDomain.CurrentDomain.SetData(PublishKey + ".count", KeyCount);
        }

        private static Color Get(int key, string channel)
        {
            Dictionary<string, float> v = Values;
            return new Color(
                v["k" + key + "." + channel + ".r"],
                v["k" + key + "." + channel + ".g"],
                v["k" + key + "." + channel + ".b"]);
        }

        /// <summary>Couleurs interpolées pour une heure du jour (0..24).</summary>
        public static AtmosphereColors Evaluate(float hour)
        {
            Dictionary<string, float> v = Values;
            // Wrapped into 0..24 first. Example: 25 becomes 1, and -1 becomes 23.
            hour = Mathf.Repeat(hour, 24f);
            int n = KeyCount;
            // Keeps the last key whose hour is at or before the given hour, falling back to the
            // final key when none is.
            int cur = n - 1;
            for (int i = 0; i < n; i++)
            {
                if (v["k" + i + ".time"] <= hour) cur = i;
            }
            int next = (cur + 1) % n;
            float t0 = v["k" + cur + ".time"];
            float t1 = v["k" + next + ".time"];
            // Handles crossing midnight. Example: at hour 23 with the default keys, cur is 22,
            // next is 0 and becomes 24, and t is 0.5 before smoothing.
            if (t1 <= t0) t1 += 24f;
            // Covers an hour earlier than every key, where cur fell back to the final key of the
            // previous day.
            float h = hour < t0 ? hour + 24f : hour;
            // Max stops two keys with the same hour from dividing by zero, and SmoothStep eases
            // the blend at both ends.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((h - t0) / Mathf.Max(0.001f, t1 - t0)));
            return new AtmosphereColors
            {
                Zenith = Color.Lerp(Get(cur, "zenith"), Get(next, "zenith"), t),
                Horizon = Color.Lerp(Get(cur, "horizon"), Get(next, "horizon"), t),
                Sun = Color.Lerp(Get(cur, "sun"), Get(next, "sun"), t),
                Ambient = Color.Lerp(Get(cur, "ambient"), Get(next, "ambient"), t),
                Cloud = Color.Lerp(Get(cur, "cloud"), Get(next, "cloud"), t)
            };
        }

        /// <summary>Pousse une couleur vers un gris froid, assombri.</summary>
        public static Color Overcast(Color c, float amount, float darken)
        {
            // Grey of the same luminance, with a little less red and a little more blue. Darken
            // scales it down, and amount, clamped to 0..1, sets how far the colour moves toward
            // it. Example: grey 0.5 with darken 0.2 and amount 1 gives (0.388, 0.4, 0.416).
            float g = c.grayscale;
            var cold = new Color(g * 0.97f, g, g * 1.04f, 1f);
            return Color.Lerp(c, cold * (1f - darken), Mathf.Clamp01(amount));
        }
    }
}
