/*
 * Connects mods to an optional weather implementation through AppDomain data. Register appends a
 * Hashtable describing an extra weather to a shared ArrayList, which Registry creates on first
 * access. Publish stores the current-weather getter and the two force actions, which Current,
 * Force and ForceNext look up on each call. Before Publish, Current returns -1 and both force
 * calls do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Indirections vers LycansMod.Weather (optionnel) : météos ajoutées
    /// (id, nom, base, weight + overrides clé→valeur), météo courante, forçage. No-op sans publication.
    /// </summary>
    public static class WeatherHooks
    {
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";

        public static void Register(
            int id,
            string name,
            string label,
            int baseType,
            bool nightOnly,
            Func<int> weight,
            Dictionary<string, float> overrides)
        {
            // Entries are untyped, so readers index them by these string keys and cast. The weight
            // is a delegate evaluated when it is read, not a fixed number.
            Hashtable entry = new Hashtable
            {
                ["id"] = id,
                ["name"] = name,
                ["label"] = label,
                ["base"] = baseType,
                ["nightOnly"] = nightOnly,
                ["weight"] = weight,
                ["overrides"] = overrides,
            };
            // Add does not check ids, so registering the same id twice yields two entries.
            Registry().Add(entry);
        }

        public static ArrayList Registry()
        {
            // The list lives in AppDomain data, so every assembly that calls this shares one
            // registry.
            ArrayList registry = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            if (registry == null)
            {
                registry = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, registry);
            }

            return registry;
        }

        public static int Current
        {
            get { Func<int> f = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                return f != null ? f() : -1; }
        }

        public static void Force(int id)
        {
            (AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>)?.Invoke(id);
        }

        public static void ForceNext(int id)
        {
            (AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>)?.Invoke(id);
        }

        /// <summary>Installé par LycansMod.Weather au démarrage.</summary>
        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
