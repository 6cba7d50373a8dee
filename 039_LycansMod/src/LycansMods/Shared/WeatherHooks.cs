/*
 * Shares weather state between separately built mods by storing it in named data slots of the
 * current AppDomain, so every assembly in that domain sees the same values. One side calls Publish
 * to expose delegates for reading and forcing the weather. Others call Current, Force and
 * ForceNext, which return -1 or do nothing until Publish has run. Register appends extra weather
 * entries as Hashtables to a shared ArrayList, and OverrideTemperature stores a temperature source
 * that TemperatureOverride reads back.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    public static class WeatherHooks
    {
        /// <summary>
        /// These are slot names in the AppDomain data; every reader and writer must use these exact
        /// strings to see the same values.
        /// </summary>
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey  = "lycans.weather.current";
        private const string ForceKey     = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        private const string TemperatureKey = "lycans.weather.temperature";

        /// <summary>
        /// Entries are untyped Hashtables, so readers must use these key names and cast values back
        /// to their types. The weight delegate is stored, not called. Registering the same id twice
        /// adds two entries, since nothing checks for duplicates.
        /// </summary>
        public static void Register(int id, string name, string label, int baseType, bool nightOnly,
                                    Func<int> weight, Dictionary<string, float> overrides)
        {
            var entry = new Hashtable
            {
                { "id", id },
                { "name", name },
                { "label", label },
                { "base", baseType },
                { "nightOnly", nightOnly },
                { "weight", weight },
                { "overrides", overrides }
            };
            Registry().Add(entry);
        }

        public static ArrayList Registry()
        {
            // The list is created on first use and stored back, so later calls from any assembly
            // in the domain get the same list.
            var list = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            if (list == null)
            {
                list = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, list);
            }
            return list;
        }

        public static int Current
        {
            get
            {
                var f = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                // -1 means no reader has been published yet.
                return f == null ? -1 : f();
            }
        }

        public static void Force(int id)
        {
            // Before Publish has run, a forced weather is silently dropped.
            var f = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            if (f != null) f(id);
        }

        public static void ForceNext(int id)
        {
            var f = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (f != null) f(id);
        }

        public static void OverrideTemperature(Func<float> temperature)
        {
            // Passing null clears the override, because the getter then finds no Func<float> and
            // returns NaN.
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        public static float TemperatureOverride
        {
            get
            {
                var f = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                return f == null ? float.NaN : f();
            }
        }

        // NaN when none was set.
        public static float Temperature
        {
            get
            {
                // Only a boxed float counts; any other stored type, or no value at all, gives NaN.
                // Nothing in this class writes this slot.
                return AppDomain.CurrentDomain.GetData(TemperatureKey) is float f ? f : float.NaN;
            }
        }

        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            // Replaces any delegates stored earlier, so the last caller decides what Current,
            // Force and ForceNext reach.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
