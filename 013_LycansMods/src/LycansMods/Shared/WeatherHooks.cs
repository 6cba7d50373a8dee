/*
 * Shares weather data between plugins through AppDomain data slots named by string keys. Extra
 * weathers are appended to a registry ArrayList of Hashtables. Live state is exposed as delegates
 * that one plugin stores through Publish. Until Publish runs, Current reads -1, Force and
 * ForceNext do nothing, and TemperatureOverride and Temperature read NaN when their slots are
 * empty. Any code in the process that uses the same key strings sees the same objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    public static class WeatherHooks
    {
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        private const string TemperatureKey = "lycans.weather.temperature";

        public static void Register(int id, string name, string label, int baseType, bool nightOnly, Func<int> weight, Dictionary<string, float> overrides)
        {
            // Each entry uses string keys and base-library value types, so readers need no shared
            // entry type.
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
            // Appends without checking ids, so registering the same id twice gives two entries.
            Registry().Add(entry);
        }

        public static ArrayList Registry()
        {
            // The list is created on first access and stored, so later calls return the same
            // instance.
            var list = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            if (list == null)
            {
                list = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, list);
            }
            return list;
        }

        // Live WeatherManager state, published once by the WeatherPool plugin.
        public static int Current
        {
            get
            {
                var getter = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                // Returns -1 while no getter has been published.
                return getter == null ? -1 : getter();
            }
        }

        public static void Force(int id)
        {
            var force = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            // Does nothing while no delegate has been published; ForceNext behaves the same way.
            if (force != null) force(id);
        }

        public static void ForceNext(int id)
        {
            var force = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (force != null) force(id);
        }

        public static void OverrideTemperature(Func<float> temperature)
        {
            // The last call wins; passing null clears the override, so readers get NaN.
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        public static float TemperatureOverride
        {
            get
            {
                var getter = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                return getter == null ? float.NaN : getter();
            }
        }

        public static float Temperature
        {
            get
            {
                var value = AppDomain.CurrentDomain.GetData(TemperatureKey);
                // Only a boxed float counts; no value or any other type gives NaN. This class
                // never writes that slot.
                return value is float ? (float)value : float.NaN;
            }
        }

        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            // Overwrites any previously published delegates.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
