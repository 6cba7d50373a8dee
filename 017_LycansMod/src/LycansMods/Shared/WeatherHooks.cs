using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    // Hooks de la météo partagés entre mods via l'AppDomain : registre des types supplémentaires,
    // type courant, forçage (immédiat / suivant) et température.
    public static class WeatherHooks
    {
        /// <summary>
        /// These keys are shared with other mods' assemblies through AppDomain data, so changing a
        /// string breaks that link.
        /// </summary>
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        private const string TemperatureKey = "lycans.weather.temperature";

        // Ajoute un type de météo au registre partagé.
        // id : identifiant numérique ; name : clé interne ; label : nom affiché ;
        // baseType : type de base le plus proche ; nightOnly : réservé à la nuit ;
        // weight : poids de tirage ; overrides : valeurs remplacées à sa sélection.
        public static void Register(int id, string name, string label, int baseType, bool nightOnly, Func<int> weight, Dictionary<string, float> overrides)
        {
            // Hashtable and ArrayList hold only framework types, so other mods can read an entry
            // without referencing this assembly.
            Hashtable entry = new Hashtable() { { "id", id }, { "name", name }, { "label", label }, { "base", baseType }, { "nightOnly", nightOnly }, { "weight", weight }, { "overrides", overrides } };
            // Duplicate ids are not checked, so registering the same id twice adds two entries.
            Registry().Add(entry);
        }

        public static ArrayList Registry()
        {
            ArrayList r = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            // The list is created lazily by whichever mod asks first, and every caller then shares
            // that same instance.
            if (r == null) { r = new ArrayList(); AppDomain.CurrentDomain.SetData(RegistryKey, r); }
            return r;
        }

        /// <summary>
        /// Returns -1 until the weather side has published its getter.
        /// </summary>
        public static int Current { get { Func<int> f = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>; return f == null ? -1 : f(); } }
        /// <summary>
        /// Until Publish runs, forcing is silently dropped rather than queued.
        /// </summary>
        public static void Force(int id) { Action<int> f = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>; if (f != null) f(id); }
        public static void ForceNext(int id) { Action<int> f = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>; if (f != null) f(id); }
        /// <summary>
        /// Passing null clears the override, and TemperatureOverride then reports NaN.
        /// </summary>
        public static void OverrideTemperature(Func<float> temperature) { AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature); }

        // Publication des fonctions de la météo.
        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            // Publishing again replaces the earlier delegates, so the last publisher wins.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }

        public static float TemperatureOverride { get { Func<float> f = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>; return f == null ? float.NaN : f(); } }
        /// <summary>
        /// NaN means that no temperature has been stored as a float under this key.
        /// </summary>
        public static float Temperature { get { object t = AppDomain.CurrentDomain.GetData(TemperatureKey); return t is float ? (float)t : float.NaN; } }
    }
}
