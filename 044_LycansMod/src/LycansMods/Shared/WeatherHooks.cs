/*
 * Shares weather state between mods through named AppDomain data slots, not through static fields.
 * Mods append extra weather types to a shared list. A weather owner publishes delegates that read
 * the current weather and force a weather now or next, and other mods call through them. When
 * nothing is published, these calls give -1, NaN or no effect. A temperature override function can
 * also be stored and read back.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Météo partagée entre mods via les données de l'AppDomain : registre
    /// des météos ajoutées, météo courante, forçage et température.</summary>
    public static class WeatherHooks
    {
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        private const string TemperatureKey = "lycans.weather.temperature";

        public static void Register(int id, string name, string label, int baseType, bool nightOnly,
            Func<int> weight, Dictionary<string, float> overrides)
        {
            // Each entry is a Hashtable of core library types that is read back by key. Nothing
            // checks for a repeated id, so registering twice adds two entries.
            var entry = new Hashtable
            {
                ["id"] = id,
                ["name"] = name,
                ["label"] = label,
                ["base"] = baseType,
                ["nightOnly"] = nightOnly,
                ["weight"] = weight,
                ["overrides"] = overrides,
            };
            Registry().Add(entry);
        }

        /// <summary>
        /// The list is created and stored on first use, so every caller in the domain gets the same
        /// instance.
        /// </summary>
        public static ArrayList Registry()
        {
            var registry = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            if (registry == null)
            {
                registry = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, registry);
            }
            return registry;
        }

        /// <summary>
        /// Returns -1 when no current-weather function has been published.
        /// </summary>
        public static int Current =>
            AppDomain.CurrentDomain.GetData(CurrentKey) is Func<int> current ? current() : -1;

        /// <summary>
        /// Does nothing until Publish has stored a force delegate.
        /// </summary>
        public static void Force(int id)
        {
            (AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>)?.Invoke(id);
        }

        public static void ForceNext(int id)
        {
            (AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>)?.Invoke(id);
        }

        public static void OverrideTemperature(Func<float> temperature)
        {
            // Passing null clears the slot, after which TemperatureOverride returns NaN again.
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        /// <summary>
        /// NaN means no override, and callers can test for it with float.IsNaN.
        /// </summary>
        public static float TemperatureOverride =>
            AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) is Func<float> temperature
                ? temperature()
                : float.NaN;

        /// <summary>
        /// Returns NaN unless a boxed float is stored under its key.
        /// </summary>
        public static float Temperature =>
            AppDomain.CurrentDomain.GetData(TemperatureKey) is float temperature ? temperature : float.NaN;

        /// <summary>
        /// Each call replaces all three delegates, so the last publisher wins.
        /// </summary>
        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
