using System;
using System.Collections;
using System.Collections.Generic;
namespace LycansMods.Shared
{
    /// API cross-mod du temps qu'il fait, partagée via les données de l'AppDomain.
    public static class WeatherHooks
    {
        /// <summary>
        /// These keys are shared through AppDomain data so that separately loaded mods can reach
        /// the same objects; renaming one breaks every other mod that uses it.
        /// </summary>
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";

        /// Enregistre un temps de plus dans le registre partagé.
        public static void Register(
            int id,
            string name,
            string label,
            int baseType,
            bool nightOnly,
            Func<int> weight,
            Dictionary<string, float> overrides)
        {
            Hashtable entry = new Hashtable
            {
                { "id", id },
                { "name", name },
                { "label", label },
                { "base", baseType },
                { "nightOnly", nightOnly },
                { "weight", weight },
                { "overrides", overrides },
            };

            // Nothing checks for duplicates here, so registering an id twice leaves two entries in
            // the list.
            Registry().Add(entry);
        }

        /// Le registre des temps enregistrés, créé au premier accès.
        public static ArrayList Registry()
        {
            // The registry is created lazily by whichever mod asks first, and every later caller
            // reuses that same list.
            ArrayList list = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            if (list == null)
            {
                list = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, list);
            }

            return list;
        }

        /// Le temps en cours (-1 tant que personne ne l'a publié).
        public static int Current
        {
            get
            {
                // The current weather is read through a delegate published by the weather owner,
                // so the value is always live and never cached here.
                Func<int> get = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                return get == null ? -1 : get();
            }
        }

        /// Force un temps tout de suite.
        public static void Force(int id)
        {
            // If no mod has published a force hook, the request is dropped silently.
            Action<int> force = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            if (force != null)
            {
                force(id);
            }
        }

        /// Force le prochain temps.
        public static void ForceNext(int id)
        {
            Action<int> next = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (next != null)
            {
                next(id);
            }
        }

        /// Température imposée (°C) ; NaN sans surcharge.
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";

        /// <summary>
        /// A later call replaces the previous override, so only one override function is active at
        /// a time.
        /// </summary>
        public static void OverrideTemperature(Func<float> temperature)
        {
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        public static float TemperatureOverride
        {
            get
            {
                Func<float> get = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                return get == null ? float.NaN : get();
            }
        }

        /// Dernière température publiée ; NaN tant qu'elle ne l'a pas été.
        private const string TemperatureKey = "lycans.weather.temperature";

        public static float Temperature
        {
            get
            {
                object value = AppDomain.CurrentDomain.GetData(TemperatureKey);
                // A missing value, or one of any other type, reads as NaN, so callers must test
                // with float.IsNaN and not with ==.
                return value is float ? (float)value : float.NaN;
            }
        }

        /// Publie les trois accès : temps en cours, forçage immédiat, forçage du prochain.
        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            // Publishing again overwrites all three hooks, so the last publisher owns the current
            // weather.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
