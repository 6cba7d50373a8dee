/*
 * Builds and caches a table of named float parameters (light, fog, precipitation, sky effects and
 * more) for each weather type, keyed by weather name. Load fills every WeatherType with built-in
 * values from Default, which is a neutral base plus a per-type switch. It then overlays numeric
 * values from the matching section of a JSON file and adds entries for extra weather types found
 * in WeatherHooks.Registry(). Extra types use ids at or above ExtraStart and are described by
 * Hashtables with id, name, base, overrides, label and nightOnly fields; SyncExtras rescans the
 * registry only when its count changes. Get resolves one value by type and key, checking an
 * extra's overrides first and falling back to fresh defaults. The finished table and a preview
 * slot are shared through AppDomain data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LycansMods.Shared;
using Newtonsoft.Json.Linq;

namespace LycansMod.Weather
{
    internal static class WeatherPresets
    {
        public const string RelativePath = "Assets/weather/weather_presets.json";
        /// <summary>
        /// This is the AppDomain data slot where Load stores the preset table, so other code in the
        /// process can reach the same instance by name.
        /// </summary>
        private const string PublishKey = "lycans.weather.presets";
        /// <summary>
        /// This AppDomain slot holds an int preview id; Load seeds it with −1, which Preview
        /// reports as null.
        /// </summary>
        private const string PreviewKey = "lycans.weather.preview";

        /// <summary>
        /// Maps weather name to key to value; it stays null until the first access to All triggers
        /// Load.
        /// </summary>
        private static Dictionary<string, Dictionary<string, float>> _presets;

        /// <summary>
        /// Type values below this are built in; values at or above it come from the registry.
        /// </summary>
        public const int ExtraStart = 100;

        /// <summary>
        /// The parsed file is kept so that extras registered after Load can still pick up their own
        /// section.
        /// </summary>
        private static JObject _file;
        /// <summary>
        /// Holds the registry count at the last sync; Load resets it to 0 so the next sync rescans
        /// every entry.
        /// </summary>
        private static int _extrasSeen;

        public static Dictionary<string, Dictionary<string, float>> All
        {
            get
            {
                if (_presets == null)
                {
                    Load();
                }
                return _presets;
            }
        }

        public static float Get(WeatherType type, string key)
        {
            // Reading All forces Load on first use.
            Dictionary<string, Dictionary<string, float>> all = All;
            if ((int)type >= ExtraStart)
            {
                SyncExtras();
                // For extras, registry overrides win over everything else, including values from
                // the JSON file, whenever the key is present.
                Dictionary<string, float> overrides = Extra((int)type)?["overrides"] as Dictionary<string, float>;
                float overridden;
                if (overrides != null && overrides.TryGetValue(key, out overridden))
                {
                    return overridden;
                }
            }
            Dictionary<string, float> preset;
            float value;
            // A missing preset or key falls back to a newly built Default. Neutral defines every
            // name in Keys, so any of those keys resolves; any other key makes the indexer throw
            // KeyNotFoundException.
            if (!all.TryGetValue(KeyOf(type), out preset) || !preset.TryGetValue(key, out value))
            {
                return Default(type)[key];
            }
            return value;
        }

        public static Hashtable Extra(int id)
        {
            // This is a linear scan in which the first entry with a matching int id wins. Entries
            // that are not Hashtables, or whose id is not an int, are skipped.
            foreach (object entry in WeatherHooks.Registry())
            {
                Hashtable extra = entry as Hashtable;
                if (extra != null && extra["id"] is int extraId && extraId == id)
                {
                    return extra;
                }
            }
            return null;
        }

        public static string KeyOf(WeatherType type)
        {
            // Built-in types use their enum name. Extras use their registry name, and an
            // unregistered id falls back to the enum's ToString text.
            if ((int)type < ExtraStart)
            {
                return type.ToString();
            }
            return Extra((int)type)?["name"] as string ?? type.ToString();
        }

        public static void SyncExtras()
        {
            ArrayList registry = WeatherHooks.Registry();
            // Nothing happens before Load has built _presets, and only the registry count is
            // compared to decide whether to rescan.
            if (_presets == null || registry.Count == _extrasSeen)
            {
                return;
            }
            _extrasSeen = registry.Count;
            foreach (object entry in registry)
            {
                Hashtable extra = entry as Hashtable;
                if (extra == null || !(extra["id"] is int id))
                {
                    continue;
                }
                string name = extra["name"] as string;
                // Names already present, including built-in ones, are kept, so an extra cannot
                // replace an existing preset.
                if (name == null || _presets.ContainsKey(name))
                {
                    continue;
                }
                // An extra's table starts as its base type's defaults plus its overrides, and the
                // file section of the same name is then applied on top.
                _presets[name] = Default((WeatherType)id);
                ApplyFile(name, _presets[name]);
                // nightOnly is true only for a boxed bool true; it affects only the log text here.
                bool nightOnly = extra["nightOnly"] is bool flag && flag;
                Log.Info(string.Concat(
                    "[Weather] Météo ajoutée par un mod : ",
                    extra["label"]?.ToString(),
                    " (",
                    name,
                    ", n° ",
                    id.ToString(),
                    nightOnly ? ", la nuit seulement" : "",
                    ")."));
            }
        }

        private static void ApplyFile(string name, Dictionary<string, float> values)
        {
            if (_file == null)
            {
                return;
            }
            JObject section = _file[name] as JObject;
            if (section == null)
            {
                return;
            }
            foreach (JProperty property in section.Properties())
            {
                // Only numeric tokens are copied; strings, booleans and nested objects are
                // ignored. Numeric keys not among the defaults are still added.
                if (property.Value.Type == JTokenType.Float || property.Value.Type == JTokenType.Integer)
                {
                    values[property.Name] = property.Value.Value<float>();
                }
            }
        }

        public static WeatherType? Preview
        {
            get
            {
                // Only a non-negative int that matches a defined WeatherType member counts; the −1
                // seeded by Load and any other value yield null.
                object value = AppDomain.CurrentDomain.GetData(PreviewKey);
                if (value is int id && id >= 0 && Enum.IsDefined(typeof(WeatherType), id))
                {
                    return (WeatherType)id;
                }
                return null;
            }
        }

        public static void Load()
        {
            // Each call rebuilds the table from scratch, discarding earlier file values and
            // extras.
            _presets = new Dictionary<string, Dictionary<string, float>>();
            foreach (WeatherType type in Enum.GetValues(typeof(WeatherType)))
            {
                _presets[type.ToString()] = Default(type);
            }
            string path = ModFiles.Resolve(RelativePath);
            _file = null;
            _extrasSeen = 0;
            // If reading or parsing the file fails, _file stays null, a warning is logged and the
            // built-in defaults stand.
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    _file = JObject.Parse(File.ReadAllText(path));
                    foreach (KeyValuePair<string, Dictionary<string, float>> preset in _presets)
                    {
                        ApplyFile(preset.Key, preset.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[Weather] Lecture de Assets/weather/weather_presets.json impossible : " + ex.Message);
            }
            SyncExtras();
            // The published object is the live dictionary, so presets that SyncExtras adds later
            // are visible through the slot as well.
            AppDomain.CurrentDomain.SetData(PublishKey, _presets);
            // The slot is seeded only when empty, so a preview set before Load survives.
            if (AppDomain.CurrentDomain.GetData(PreviewKey) == null)
            {
                AppDomain.CurrentDomain.SetData(PreviewKey, -1);
            }
        }

        /// <summary>
        /// This is the baseline for every type and defines exactly the names listed in Keys. Colour
        /// channels are 1, while rain, snow, lightning, fog amount and similar values are 0.
        /// </summary>
        private static Dictionary<string, float> Neutral()
        {
            return new Dictionary<string, float>
            {
                ["light"] = 1f,
                ["light.r"] = 1f,
                ["light.g"] = 1f,
                ["light.b"] = 1f,
                ["ambient"] = 1f,
                ["ambient.r"] = 1f,
                ["ambient.g"] = 1f,
                ["ambient.b"] = 1f,
                ["fog"] = 0f,
                ["fog.r"] = 1f,
                ["fog.g"] = 1f,
                ["fog.b"] = 1f,
                ["fogBlend"] = 0f,
                ["fogBank"] = 0f,
                ["fogBankHeight"] = 4f,
                ["sky"] = 1f,
                ["sky.r"] = 1f,
                ["sky.g"] = 1f,
                ["sky.b"] = 1f,
                ["clouds"] = 0.15f,
                ["clouds.r"] = 1f,
                ["clouds.g"] = 1f,
                ["clouds.b"] = 1f,
                ["cloudSpeed"] = 3f,
                ["exposure"] = 0f,
                ["rain"] = 0f,
                ["snow"] = 0f,
                ["wind"] = 0.5f,
                ["snowCover"] = 0f,
                ["lightning"] = 0f,
                ["rainVolume"] = 0f,
                ["windVolume"] = 0.05f,
                ["speed"] = 0f,
                ["sunDisk"] = 1f,
                ["temperature"] = 18f,
                ["whiteBalance"] = 0f,
                ["lift"] = 0f,
                ["night.r"] = 0.88f,
                ["night.g"] = 0.98f,
                ["night.b"] = 1f,
                ["nightLift"] = 0f,
                ["aurora"] = 0.6f,
                ["shootingStars"] = 4f,
                ["twilight"] = 0.35f,
                ["overcast"] = 0f,
                ["overcastDark"] = 0f,
                ["wetness"] = 0f,
                ["saturation"] = 8f,
                ["atmosphere"] = 0f,
                ["moon.r"] = 0.92f,
                ["moon.g"] = 0.95f,
                ["moon.b"] = 1f,
                ["moonSize"] = 7f,
                ["moonLight"] = 1f,
                ["moonLight.r"] = 1f,
                ["moonLight.g"] = 1f,
                ["moonLight.b"] = 1f,
                ["vignette"] = 0f,
                ["vignette.r"] = 0f,
                ["vignette.g"] = 0f,
                ["vignette.b"] = 0f,
                ["pulse"] = 0f,
                ["moonFull"] = 0f,
                ["flash.r"] = 1f,
                ["flash.g"] = 1f,
                ["flash.b"] = 1f,
                ["snow.r"] = 1f,
                ["snow.g"] = 1f,
                ["snow.b"] = 1f,
                ["embers"] = 0f,
                ["embers.r"] = 1f,
                ["embers.g"] = 0.45f,
                ["embers.b"] = 0.12f,
                ["wisps"] = 0f,
                ["wisps.r"] = 1f,
                ["wisps.g"] = 0.55f,
                ["wisps.b"] = 0.12f
            };
        }

        /// <summary>
        /// The arguments alternate key and value, and the dictionary is updated in place. A
        /// trailing unpaired element is ignored, Convert.ToSingle accepts any numeric boxed value,
        /// and a non-string key throws InvalidCastException.
        /// </summary>
        private static Dictionary<string, float> With(Dictionary<string, float> d, params object[] pairs)
        {
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                d[(string)pairs[i]] = Convert.ToSingle(pairs[i + 1]);
            }
            return d;
        }

        /// <summary>
        /// This expands to three pairs; for example, Rgb("fog", 0.5, 0.53, 0.58) sets fog.r = 0.5,
        /// fog.g = 0.53 and fog.b = 0.58.
        /// </summary>
        private static object[] Rgb(string key, float r, float g, float b)
        {
            return new object[] { key + ".r", r, key + ".g", g, key + ".b", b };
        }

        /// <summary>
        /// Applies each Rgb triple with With and returns the same dictionary.
        /// </summary>
        private static Dictionary<string, float> Tint(Dictionary<string, float> d, params object[][] colors)
        {
            foreach (object[] color in colors)
            {
                With(d, color);
            }
            return d;
        }

        public static Dictionary<string, float> Default(WeatherType type)
        {
            // An extra inherits from its base only if that base is a built-in id below ExtraStart;
            // otherwise it uses id 0. This keeps the recursion to a single level. An unregistered
            // extra gets id 0's defaults with no overrides.
            if ((int)type >= ExtraStart)
            {
                Hashtable extra = Extra((int)type);
                int baseId = 0;
                if (extra != null && extra["base"] is int extraBase && extraBase < ExtraStart)
                {
                    baseId = extraBase;
                }
                Dictionary<string, float> result = Default((WeatherType)baseId);
                Dictionary<string, float> overrides = (extra != null ? extra["overrides"] : null) as Dictionary<string, float>;
                if (overrides != null)
                {
                    foreach (KeyValuePair<string, float> pair in overrides)
                    {
                        result[pair.Key] = pair.Value;
                    }
                }
                return result;
            }

            // Each call returns a new dictionary, so callers may modify it freely.
            Dictionary<string, float> d = Neutral();
            switch (type)
            {
                case WeatherType.Cloudy:
                    With(d, "atmosphere", 0.6f, "saturation", 0f, "light", 0.55f, "ambient", 0.85f, "fog", 0.1f, "fogBlend", 0.3f, "sky", 0.9f, "clouds", 0.75f, "cloudSpeed", 5f, "sunDisk", 0.5f, "temperature", 14f, "aurora", 0.3f, "shootingStars", 1f, "twilight", 0.25f, "overcast", 0.45f, "overcastDark", 0.08f, "exposure", -0.2f, "wind", 1f, "windVolume", 0.15f);
                    return Tint(d,
                        Rgb("light", 0.9f, 0.92f, 0.95f),
                        Rgb("ambient", 0.92f, 0.94f, 1f),
                        Rgb("fog", 0.72f, 0.78f, 0.84f),
                        Rgb("sky", 0.75f, 0.78f, 0.82f),
                        Rgb("clouds", 0.85f, 0.87f, 0.9f));
                case WeatherType.Rain:
                    With(d, "atmosphere", 1f, "saturation", -10f, "light", 0.3f, "ambient", 0.65f, "fog", 0.25f, "fogBlend", 0.5f, "sky", 0.8f, "clouds", 0.97f, "cloudSpeed", 7f, "sunDisk", 0.1f, "temperature", 10f, "aurora", 0f, "shootingStars", 0f, "twilight", 0.1f, "overcast", 0.8f, "overcastDark", 0.3f, "wetness", 0.6f, "whiteBalance", -15f, "lift", 0.04f, "exposure", -0.45f, "rain", 1800f, "wind", 2f, "rainVolume", 0.7f, "windVolume", 0.25f, "speed", -10f);
                    return Tint(d,
                        Rgb("light", 0.85f, 0.88f, 0.92f),
                        Rgb("ambient", 0.85f, 0.88f, 0.95f),
                        Rgb("fog", 0.5f, 0.53f, 0.58f),
                        Rgb("sky", 0.6f, 0.63f, 0.68f),
                        Rgb("clouds", 0.45f, 0.48f, 0.52f));
                case WeatherType.Storm:
                    With(d, "atmosphere", 1f, "saturation", -15f, "light", 0.12f, "ambient", 0.45f, "fog", 0.35f, "fogBlend", 0.6f, "sky", 0.6f, "clouds", 1f, "cloudSpeed", 12f, "sunDisk", 0f, "temperature", 12f, "aurora", 0f, "shootingStars", 0f, "twilight", 0f, "overcast", 0.95f, "overcastDark", 0.55f, "wetness", 1f, "whiteBalance", -20f, "exposure", -0.85f, "rain", 3000f, "wind", 6f, "lightning", 12f, "rainVolume", 1f, "windVolume", 0.6f, "speed", -15f);
                    return Tint(d,
                        Rgb("light", 0.75f, 0.8f, 0.9f),
                        Rgb("ambient", 0.75f, 0.8f, 0.9f),
                        Rgb("fog", 0.35f, 0.37f, 0.42f),
                        Rgb("sky", 0.45f, 0.48f, 0.55f),
                        Rgb("clouds", 0.22f, 0.24f, 0.28f));
                case WeatherType.Fog:
                    With(d, "atmosphere", 1f, "saturation", -12f, "light", 0.6f, "ambient", 0.9f, "fog", 0.5f, "fogBlend", 0.85f, "fogBank", 0.9f, "fogBankHeight", 5f, "sky", 0.95f, "clouds", 0.5f, "cloudSpeed", 2f, "exposure", -0.1f, "windVolume", 0.1f, "sunDisk", 0.2f, "temperature", 7f, "whiteBalance", -10f, "lift", 0.08f, "aurora", 0f, "shootingStars", 0f, "twilight", 0.15f, "overcast", 0.7f, "overcastDark", 0f);
                    return Tint(d,
                        Rgb("light", 0.92f, 0.93f, 0.95f),
                        Rgb("ambient", 0.95f, 0.96f, 1f),
                        Rgb("fog", 0.75f, 0.77f, 0.8f),
                        Rgb("sky", 0.8f, 0.82f, 0.85f),
                        Rgb("clouds", 0.8f, 0.82f, 0.85f));
                case WeatherType.Snow:
                    With(d, "atmosphere", 1f, "saturation", -5f, "light", 0.55f, "ambient", 1.05f, "fog", 0.55f, "fogBlend", 0.9f, "fogBank", 0.25f, "fogBankHeight", 6f, "sky", 0.95f, "clouds", 0.95f, "cloudSpeed", 3f, "sunDisk", 0.1f, "exposure", 0.1f, "whiteBalance", -35f, "lift", 0.12f, "snow", 900f, "wind", 1.5f, "snowCover", 0.8f, "windVolume", 0.35f, "speed", -20f, "temperature", -4f, "aurora", 1f, "shootingStars", 2f, "twilight", 0.15f, "overcast", 0.75f, "overcastDark", 0f);
                    return Tint(d,
                        Rgb("light", 0.85f, 0.92f, 1.05f),
                        Rgb("ambient", 0.85f, 0.92f, 1.05f),
                        Rgb("fog", 0.78f, 0.84f, 0.9f),
                        Rgb("sky", 0.8f, 0.86f, 0.94f),
                        Rgb("clouds", 0.75f, 0.8f, 0.86f));
                // Any type without its own case gets the neutral values plus light blue-tinted
                // fog.
                default:
                    With(d, "fog", 0.12f, "fogBlend", 0.7f, "lift", 0.03f);
                    return Tint(d, Rgb("fog", 0.75f, 0.85f, 0.93f));
            }
        }

        /// <summary>
        /// This lists every parameter name; it is the same set that Neutral defines.
        /// </summary>
        public static readonly string[] Keys = new string[]
        {
            "light", "light.r", "light.g", "light.b",
            "ambient", "ambient.r", "ambient.g", "ambient.b",
            "fog", "fog.r", "fog.g", "fog.b",
            "fogBlend", "fogBank", "fogBankHeight",
            "sky", "sky.r", "sky.g", "sky.b",
            "clouds", "clouds.r", "clouds.g", "clouds.b",
            "cloudSpeed", "sunDisk", "exposure", "whiteBalance", "lift",
            "rain", "snow", "wind", "snowCover", "lightning",
            "rainVolume", "windVolume", "speed", "temperature",
            "night.r", "night.g", "night.b", "nightLift",
            "aurora", "shootingStars", "twilight", "saturation", "atmosphere",
            "overcast", "overcastDark", "wetness",
            "moon.r", "moon.g", "moon.b", "moonSize",
            "moonLight", "moonLight.r", "moonLight.g", "moonLight.b",
            "vignette", "vignette.r", "vignette.g", "vignette.b",
            "pulse", "moonFull",
            "flash.r", "flash.g", "flash.b",
            "snow.r", "snow.g", "snow.b",
            "embers", "embers.r", "embers.g", "embers.b",
            "wisps", "wisps.r", "wisps.g", "wisps.b"
        };
    }
}
