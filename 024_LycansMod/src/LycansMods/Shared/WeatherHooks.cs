/*
 * Links weather providers and consumers through AppDomain data slots named by string keys, so code
 * in separate assemblies in the same domain reaches the same objects without referencing each
 * other's types. Register appends a Hashtable describing an extra weather type to a shared
 * ArrayList. Publish stores the provider's current, force and forceNext delegates. Until Publish
 * runs, Current returns -1 and Force and ForceNext do nothing. A temperature override is stored as
 * a Func<float> the same way.
 */
using System;
using System.Collections;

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

        /// <summary>
        /// No id check is made, so registering one id twice leaves two entries.
        /// </summary>
        public static void Register(int id, string name, string label, int baseType, bool nightOnly, Func<int> weight, System.Collections.Generic.Dictionary<string, float> overrides)
        {
            var entry = new System.Collections.Hashtable
            {
                { "id", id }, { "name", name }, { "label", label }, { "base", baseType },
                { "nightOnly", nightOnly }, { "weight", weight }, { "overrides", overrides }
            };
            Registry().Add(entry);
        }

        /// <summary>
        /// The list is created and stored on first use, so later callers share that instance.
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

        public static int Current
        {
            get
            {
                var current = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                return current == null ? -1 : current();
            }
        }

        public static void Force(int id)
        {
            var force = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            if (force != null) force(id);
        }

        public static void ForceNext(int id)
        {
            var forceNext = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (forceNext != null) forceNext(id);
        }

        public static void OverrideTemperature(Func<float> temperature)
        {
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        /// <summary>
        /// NaN means no override is set. Test for it with float.IsNaN, since NaN never equals
        /// itself.
        /// </summary>
        public static float TemperatureOverride
        {
            get
            {
                var value = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                return value == null ? float.NaN : value();
            }
        }

        /// <summary>
        /// Only a boxed float under the key counts; any other value, or no value, yields NaN.
        /// </summary>
        public static float Temperature
        {
            get
            {
                var value = AppDomain.CurrentDomain.GetData(TemperatureKey);
                return value is float ? (float)value : float.NaN;
            }
        }

        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
