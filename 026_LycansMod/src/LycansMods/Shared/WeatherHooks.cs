/*
 * Shares weather extensions between separately loaded mods through process-wide AppDomain slots
 * keyed by fixed strings. Extra weathers accumulate in an ArrayList that Registry creates on first
 * use. The host publishes its current/force/forceNext delegates with Publish, and the accessors
 * here call them if present. While a slot is empty or holds another type, reads fall back to -1 or
 * NaN and Force/ForceNext do nothing, so callers can use them before any host has published.
 */
namespace LycansMods.Shared
{
    /// <summary>
    /// Lets an external mod register extra weathers and reach the host's weather controls. Everything is
    /// stored as AppDomain data rather than in static fields, so every assembly loaded in the process sees
    /// the same registry and the same published delegates.
    /// </summary>
    public static class WeatherHooks
    {
        private const string RegistryKey = "lycans.weather.extra"; // ArrayList of Hashtable entries.
        private const string CurrentKey = "lycans.weather.current"; // Func<int>
        private const string ForceKey = "lycans.weather.force"; // Action<int>
        private const string ForceNextKey = "lycans.weather.forceNext"; // Action<int>
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride"; // Func<float>
        private const string TemperatureKey = "lycans.weather.temperature"; // float

        /// <summary>
        /// Adds an extra weather to the registry. The entry is stored as a self-describing Hashtable
        /// (keys "id", "name", "label", "base", "nightOnly", "weight", "overrides") rather than a typed
        /// object. baseType is the base game's weather this one relies on, or -1.
        /// </summary>
        public static void Register(int id, string name, string label, int baseType, bool nightOnly,
            System.Func<int> weight, System.Collections.Generic.Dictionary<string, float> overrides)
        {
            var entry = new System.Collections.Hashtable
            {
                ["id"] = id, ["name"] = name, ["label"] = label, ["base"] = baseType,
                ["nightOnly"] = nightOnly, ["weight"] = weight, ["overrides"] = overrides,
            };
            // Entries are appended without checking for an existing id, so registering the same id
            // twice leaves two entries.
            Registry().Add(entry);
        }

        /// <summary>The registered extras, created on first use.</summary>
        public static System.Collections.ArrayList Registry()
        {
            // The "as" cast gives null for a missing or differently typed value, and in either
            // case the slot is replaced with a new empty list.
            var list = System.AppDomain.CurrentDomain.GetData(RegistryKey) as System.Collections.ArrayList;
            if (list == null)
            {
                list = new System.Collections.ArrayList();
                System.AppDomain.CurrentDomain.SetData(RegistryKey, list);
            }
            return list;
        }

        /// <summary>Current weather as reported by the host's published delegate.</summary>
        public static int Current                          // -1 while nothing is published.
        {
            // The published delegate is called on every read, so the value is fetched again each
            // time rather than cached here.
            get { return System.AppDomain.CurrentDomain.GetData(CurrentKey) is System.Func<int> c ? c() : -1; }
        }

        public static void Force(int id)
        {
            if (System.AppDomain.CurrentDomain.GetData(ForceKey) is System.Action<int> f)
            {
                f(id);
            }
        }

        public static void ForceNext(int id)
        {
            if (System.AppDomain.CurrentDomain.GetData(ForceNextKey) is System.Action<int> f)
            {
                f(id);
            }
        }

        /// <summary>
        /// Replaces any earlier override; passing null makes TemperatureOverride read NaN again.
        /// </summary>
        public static void OverrideTemperature(System.Func<float> temperature)
        {
            System.AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        // NaN while no override is set.
        public static float TemperatureOverride
        {
            get { return System.AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) is System.Func<float> t ? t() : float.NaN; }
        }

        // NaN while no value has been stored.
        public static float Temperature
        {
            // Only a boxed float matches; a missing value or any other type gives NaN. Nothing in
            // this class writes this key.
            get { return System.AppDomain.CurrentDomain.GetData(TemperatureKey) is float t ? t : float.NaN; }
        }

        /// <summary>Publishes the host's delegates: current() returns the weather in play,
        /// force/forceNext set a weather now or for the next roll.</summary>
        public static void Publish(System.Func<int> current, System.Action<int> force, System.Action<int> forceNext)
        {
            // Each call overwrites all three slots, so the latest publisher wins, and a null
            // argument removes that delegate.
            System.AppDomain.CurrentDomain.SetData(CurrentKey, current);
            System.AppDomain.CurrentDomain.SetData(ForceKey, force);
            System.AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
