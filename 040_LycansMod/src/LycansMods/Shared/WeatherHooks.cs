/*
 * Shares weather data between mods through named AppDomain data slots, so every assembly in the
 * domain sees the same objects while only base library types (Hashtable, ArrayList, Func, Action)
 * are stored. Any mod can append weather entries to the shared registry list. One party publishes
 * the current-weather getter and the force actions through Publish, and until then the readers
 * here return -1 or NaN, or do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>Météos hors jeu : enregistrement, miroir, forçage.</summary>
    public static class WeatherHooks
    {
        /// <summary>
        /// Slot names: every mod that reads or writes these slots must use the same strings.
        /// </summary>
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        private const string TemperatureKey = "lycans.weather.temperature";

        /// <summary>
        /// Enregistre une météo dans le registre partagé.
        /// </summary>
        public static void Register(int id, string name, string label, int baseType,
            bool nightOnly, Func<int> weight, Dictionary<string, float> overrides)
        {
            // Entries are Hashtables keyed by these strings so readers need no shared entry type.
            // Ids are not checked, so registering the same id twice adds two entries.
            var entry = new Hashtable();
            entry["id"] = id;
            entry["name"] = name;
            entry["label"] = label;
            entry["base"] = baseType;
            entry["nightOnly"] = nightOnly;
            entry["weight"] = weight;
            entry["overrides"] = overrides;
            Registry().Add(entry);
        }

        /// <summary>Registre des météos hors jeu (domaine partagé).</summary>
        public static ArrayList Registry()
        {
            var list = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            // The list is created on first use and stored back, so later calls from any mod append
            // to the same instance.
            if (list == null)
            {
                list = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, list);
            }
            return list;
        }

        /// <summary>Id de la météo courante (-1 si inconnu).</summary>
        public static int Current
        {
            get
            {
                var get = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                return get == null ? -1 : get();
            }
        }

        /// <summary>Force la météo immédiatement.</summary>
        public static void Force(int id)
        {
            var force = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            // Without a published force action the call does nothing; ForceNext behaves the same
            // way.
            if (force != null) force(id);
        }

        /// <summary>Force la météo au prochain tirage.</summary>
        public static void ForceNext(int id)
        {
            var forceNext = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (forceNext != null) forceNext(id);
        }

        /// <summary>Remplace la source de température.</summary>
        public static void OverrideTemperature(Func<float> temperature)
        {
            // Passing null clears the slot, after which TemperatureOverride reads NaN again.
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        /// <summary>
        /// Température remplacée (NaN si aucune).
        /// </summary>
        public static float TemperatureOverride
        {
            get
            {
                var get = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                return get == null ? float.NaN : get();
            }
        }

        /// <summary>Température publiée dans le domaine partagé (NaN si aucune).</summary>
        public static float Temperature
        {
            get
            {
                object value = AppDomain.CurrentDomain.GetData(TemperatureKey);
                // Only a boxed float counts, so a value stored as a double or an int reads as NaN.
                return value is float ? (float)value : float.NaN;
            }
        }

        /// <summary>Publie la météo courante et les fonctions de forçage.</summary>
        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            // Each call replaces whatever was published before, so the last caller owns the
            // current id and both force actions.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
