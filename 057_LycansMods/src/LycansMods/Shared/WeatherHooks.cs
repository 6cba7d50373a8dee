/*
 * Shares weather state between mods through named AppDomain data slots, so every assembly loaded
 * in the same domain reads the same objects. One side calls Publish with delegates for the current
 * weather and for forcing; others reach them through Current, Force and ForceNext, which return -1
 * or do nothing until Publish has run. Extra weather types accumulate in a shared list, and
 * temperatures pass as a delegate or a boxed float, with NaN meaning none. Only framework types
 * are stored, so readers need no reference to the writer's assembly.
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

        /// <summary>
        /// Each call appends a new Hashtable, so registering the same id twice leaves two entries.
        /// </summary>
        public static void Register(int id, string name, string label, int baseType, bool nightOnly, Func<int> weight, Dictionary<string, float> overrides)
        {
            Hashtable extra = new Hashtable
            {
                {"id", id},
                {"name", name},
                {"label", label},
                {"base", baseType},
                {"nightOnly", nightOnly},
                {"weight", weight},
                {"overrides", overrides}
            };
            Registry().Add(extra);
        }

        public static ArrayList Registry()
        {
            // The list is created and stored on first access; later calls, from any assembly, get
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
                // -1 means no weather source has published yet.
                return current == null ? -1 : current();
            }
        }

        public static void Force(int id)
        {
            // Without a published delegate the request is silently dropped.
            Action<int> force = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            if (force != null)
            {
                force(id);
            }
        }

        public static void ForceNext(int id)
        {
            Action<int> forceNext = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (forceNext != null)
            {
                forceNext(id);
            }
        }

        public static void OverrideTemperature(Func<float> temperature)
        {
            // Replaces any earlier override; passing null removes it, and TemperatureOverride then
            // reports NaN.
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        public static float TemperatureOverride
        {
            get
            {
                Func<float> temperature = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                return temperature == null ? float.NaN : temperature();
            }
        }

        public static float Temperature
        {
            get
            {
                object value = AppDomain.CurrentDomain.GetData(TemperatureKey);
                // Only a boxed float counts; a missing slot or a value of any other type, even a
                // double, yields NaN.
                return value is float ? (float)value : float.NaN;
            }
        }

        /// <summary>
        /// Each call overwrites all three slots, and a null argument clears its slot.
        /// </summary>
        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
