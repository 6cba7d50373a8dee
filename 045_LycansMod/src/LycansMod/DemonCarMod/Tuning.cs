/*
 * Supplies named float settings: built-in defaults, overlaid by "key=value" lines from a text file
 * in the BepInEx config folder. The merged dictionary is built once and cached in AppDomain data
 * under Key, so later reads return the same instance. Get reads one setting and Shape joins a
 * fixed subset into one string. Preview unpacks an object array that other code stores under
 * PreviewKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace LycansMod.DemonCarMod
{
    internal static class Tuning
    {
        /// <summary>
        /// AppDomain data slot for the cached dictionary; it lives on the domain, so every reader
        /// of this key shares one instance.
        /// </summary>
        public const string Key = "lycans.democar.tuning";
        public const string PreviewKey = "lycans.democar.preview";
        /// <summary>
        /// Name/number pairs parsed with the invariant culture; any key missing from the file keeps
        /// this value.
        /// </summary>
        private static readonly string[][] Defaults = {
            new[]{"modelYaw","35.217"},new[]{"length","2.5"},new[]{"lift","-0.009"},new[]{"smoothness","0.537"},
            new[]{"emission","0.5"},new[]{"headX","0.661"},new[]{"headY","0.761"},new[]{"headZ","-0.394"},
            new[]{"headIntensity","15.13"},new[]{"headRange","34.493"},new[]{"headAngle","110.87"},
            new[]{"beamAlpha","0.452"},new[]{"beamLength","30"},new[]{"beamWidth","3.054"},new[]{"mawIntensity","4.812"},
            new[]{"mawRange","2.2"},new[]{"mawY","0.441"},new[]{"mawZ","-0.25"},new[]{"tailIntensity","5.478"},
            new[]{"lodDistance","30"},new[]{"jawY","0.5"},new[]{"jawZ","1.0"},new[]{"jawMax","42"},new[]{"jawTest","-1"} };
        public static string FilePath
        {
            get
            {
                return Path.Combine(Paths.ConfigPath, "lycans.demon-car.tuning.txt");
            }
        }

        public static Dictionary<string, float> Values
        {
            get
            {
                // Once cached, the file is never reread, so edits take effect only if this slot is
                // cleared.
                var existing = AppDomain.CurrentDomain.GetData(Key) as Dictionary<string, float>;
                if (existing != null)
                {
                    return existing;
                }
                var values = new Dictionary<string, float>();
                foreach (string[] item in Defaults)
                {
                    values[item[0]] = float.Parse(item[1], CultureInfo.InvariantCulture);
                }
                if (File.Exists(FilePath))
                {
                    foreach (string raw in File.ReadAllLines(FilePath))
                    {
                        // A line with no '=' or with more than one is skipped. "length = 3.1" sets
                        // length to 3.1, and unknown keys are added as well.
                        string[] parts = raw.Split('=');
                        float value;
                        if (parts.Length == 2 && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        {
                            values[parts[0].Trim()] = value;
                        }
                    }
                }
                // Callers that change the returned dictionary change it for every other reader.
                AppDomain.CurrentDomain.SetData(Key, values);
                return values;
            }
        }

        public static float Get(string key)
        {
            float value;
            // An unknown key yields 0 instead of throwing.
            return Values.TryGetValue(key, out value) ? value : 0f;
        }

        public static string Shape()
        {
            // Eleven values, each with at most three decimals, e.g. length 2.5 gives "2.5" and
            // modelYaw 35.217 gives "35.217"; changing any of them changes the string.
            return string.Join(",", new[] { "modelYaw", "length", "lift", "smoothness",
                "headX", "headY", "headZ", "mawY", "mawZ", "jawY", "jawZ" }.Select(key => Get(key).ToString("0.###", CultureInfo.InvariantCulture)).ToArray());
        }

        public static bool Preview(out Vector3 pos, out float yaw, out int phase, out bool charging, out float speed)
        {
            float eat;
            float cine;
            // Overload for callers that ignore the last two values.
            return Preview(out pos, out yaw, out phase, out charging, out speed, out eat, out cine);
        }

        public static bool Preview(out Vector3 pos, out float yaw, out int phase, out bool charging, out float speed,
            out float eatAt, out float cineAt)
        {
            // Every out value is set before the checks, so a false return still leaves defined
            // values, with eatAt and cineAt at -1.
            pos = Vector3.zero;
            yaw = 0;
            phase = 0;
            charging = false;
            speed = 0;
            eatAt = -1;
            cineAt = -1;
            var preview = AppDomain.CurrentDomain.GetData(PreviewKey) as object[];
            // Expected layout: [0] bool flag, [1] Vector3, [2] float, [3] int, [4] bool, [5]
            // float, optional [6] and [7] floats. Unboxing needs exact types, so a boxed double at
            // [2] throws.
            if (preview == null || preview.Length < 6 || !(preview[0] is bool) || !(bool)preview[0])
            {
                return false;
            }
            pos = (Vector3)preview[1];
            yaw = (float)preview[2];
            phase = (int)preview[3];
            charging = (bool)preview[4];
            speed = (float)preview[5];
            // Six- or seven-element arrays leave eatAt and cineAt at -1.
            if (preview.Length >= 8)
            {
                eatAt = (float)preview[6];
                cineAt = (float)preview[7];
            }
            return true;
        }
    }
}
