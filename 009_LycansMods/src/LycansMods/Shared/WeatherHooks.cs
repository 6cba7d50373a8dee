/*
 * Shares weather state between separately loaded assemblies by storing values under fixed string
 * keys in the current AppDomain's data slots. One side calls Publish to store delegates that read
 * the current weather id and force it now or next. Current, Force and ForceNext return -1 or do
 * nothing until then. Register appends hashtable entries to a list that Registry creates on first
 * use. A temperature override is a published Func<float>, while Temperature reads a float stored
 * under its own key.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Shared weather gateway. It owns no weather mechanics: the real weather
    /// object/methods are published under AppDomain keys, and modules assemble
    /// a purely data registry of extra types.
    /// </summary>
    public static class WeatherHooks
    {
        /// <summary>
        /// These strings are the whole contract between assemblies, so every reader and writer must
        /// use exactly the same keys.
        /// </summary>
        const string RegistryKey = "lycans.weather.extra";
        const string CurrentKey = "lycans.weather.current";
        const string ForceKey = "lycans.weather.force";
        const string ForceNextKey = "lycans.weather.forceNext";
        const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        const string TemperatureKey = "lycans.weather.temperature";
        public static void Register(
            int id,
            string name,
            string label,
            int baseType,
            bool nightOnly,
            Func<int> weight,
            Dictionary<string, float> overrides)
        {
            // Entries are untyped hashtables keyed by these names, so a reader needs only the key
            // strings and value types, not a shared class.
            Hashtable entry = new Hashtable();
            entry["id"] = id;
            entry["name"] = name;
            entry["label"] = label;
            entry["base"] = baseType;
            entry["nightOnly"] = nightOnly;
            entry["weight"] = weight;
            entry["overrides"] = overrides;
            Registry().Add(entry);
        }

        public static ArrayList Registry()
        {
            object stored = AppDomain.CurrentDomain.GetData(RegistryKey);
            // If the slot is empty or holds something other than an ArrayList, a new empty list
            // replaces it.
            if (!(stored is ArrayList))
            {
                ArrayList created = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, created);
                return created;
            }
            return (ArrayList)stored;
        }

        public static int Current
        {
            get
            {
                Func<int> provider = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                // -1 means no provider has been published yet.
                return provider == null ? -1 : provider();
            }
        }

        public static void Force(int id)
        {
            Action<int> force = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            // Before Publish runs, a forced id is silently dropped.
            if (force != null) { force(id); }
        }

        public static void ForceNext(int id)
        {
            Action<int> force = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (force != null) { force(id); }
        }

        /// <summary>
        /// Publishes an override of the outdoor temperature. The provider returns NaN
        /// when no override applies.
        /// </summary>
        public static void OverrideTemperature(Func<float> temperature)
        {
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        public static float TemperatureOverride
        {
            get
            {
                Func<float> provider = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                // NaN means no override; callers must test with float.IsNaN, since NaN never
                // equals itself.
                return provider == null ? float.NaN : provider();
            }
        }

        /// <summary>The published outdoor temperature, in degrees. NaN when unavailable.</summary>
        public static float Temperature
        {
            get
            {
                object value = AppDomain.CurrentDomain.GetData(TemperatureKey);
                // Only a boxed float counts, so a double or int stored under this key also reads
                // as NaN.
                return value is float ? (float)value : float.NaN;
            }
        }

        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            // A later Publish replaces all three delegates, and passing null clears a slot so
            // readers fall back to their defaults.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
