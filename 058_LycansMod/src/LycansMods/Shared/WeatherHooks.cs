/*
 * Shares weather data between separately loaded mods through AppDomain data slots under fixed
 * string keys, so they exchange only standard library types and delegates. One mod calls Publish
 * to install a current-weather getter and two force actions. Others read Current or call Force and
 * ForceNext, which give -1 or do nothing until that has happened. Custom weathers are appended as
 * Hashtables to a shared ArrayList that is created on first access. Temperature has two slots, an
 * override delegate and a float value, both read as NaN when absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Custom weathers and weather controls, shared between mods through the AppDomain.
    /// </summary>
    public static class WeatherHooks
    {
        /// <summary>
        /// Every mod must use these exact strings, because any different key lands in a separate,
        /// empty slot.
        /// </summary>
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        private const string TemperatureKey = "lycans.weather.temperature";

        public static void Register(int id, string name, string label, int baseType, bool nightOnly,
            Func<int> weight, Dictionary<string, float> overrides)
        {
            // A plain Hashtable keeps entries readable without any type from this assembly.
            Hashtable entry = new Hashtable();
            entry["id"] = id;
            entry["name"] = name;
            entry["label"] = label;
            entry["base"] = baseType;
            entry["nightOnly"] = nightOnly;
            entry["weight"] = weight;
            entry["overrides"] = overrides;
            // No check is made on the id, so registering the same id twice adds two entries.
            Registry().Add(entry);
        }

        public static ArrayList Registry()
        {
            // The first caller from any mod creates the list, and later calls in every mod get
            // that same instance.
            ArrayList list = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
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
                Func<int> current = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                // The delegate is called on every read, so the value is live rather than cached.
                return current != null ? current() : -1;
            }
        }

        public static void Force(int id)
        {
            Action<int> force = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            // Silently does nothing before Publish has stored a force action.
            if (force != null) force(id);
        }

        public static void ForceNext(int id)
        {
            Action<int> forceNext = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (forceNext != null) forceNext(id);
        }

        public static void OverrideTemperature(Func<float> temperature)
        {
            // Replaces any earlier override. Passing null clears it, and TemperatureOverride then
            // reads NaN again.
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        /// <summary>Absolute temperature override or NaN; 0 is a valid override.</summary>
        public static float TemperatureOverride
        {
            get
            {
                Func<float> temperature = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                return temperature != null ? temperature() : float.NaN;
            }
        }

        public static float Temperature
        {
            // Only a boxed float is accepted. An empty slot or any other type reads as NaN.
            get { return AppDomain.CurrentDomain.GetData(TemperatureKey) is float ? (float) AppDomain.CurrentDomain.GetData(TemperatureKey) : float.NaN; }
        }

        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            // Each Publish overwrites all three slots, so the last caller wins.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
