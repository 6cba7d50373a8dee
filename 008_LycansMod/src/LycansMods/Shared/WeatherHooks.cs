using System;
using System.Collections;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    // Contrat météo partagé entre plusieurs mods : les mods de météo y déclarent leurs temps
    // (nom, libellé, temps de référence, poids et planchers) et tout le monde y lit l'état
    // courant (Current) ou peut forcer un temps (Force, ForceNext).
    //
    // Les temps sont des HASHTABLES dans le domaine : ce type est embarqué par plusieurs
    // plugins (chacun sa copie), un type propre ne serait donc pas le même d'un plugin à l'autre.
    //
    // Clés d'un Hashtable : "id" (int unique), "name", "label", "base" (temps natif de
    // référence), "nightOnly" (bool), "weight" (() => int), "overrides" (un
    // Dictionary<string, float> des planchers).
    //
    // Le registre et les fonctions publiées passent par AppDomain.SetData/GetData.
    public static class WeatherHooks
    {
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";      // () => int, le temps courant
        private const string ForceKey = "lycans.weather.force";          // Action<int>, forcer maintenant
        private const string ForceNextKey = "lycans.weather.forceNext";  // Action<int>, au prochain tirage
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride"; // () => float
        private const string TemperatureKey = "lycans.weather.temperature";                 // float

        /// Déclare un temps supplémentaire.
        public static void Register(int id, string name, string label, int baseType, bool nightOnly,
            Func<int> weight, Dictionary<string, float> overrides)
        {
            // Each entry is an untyped Hashtable so every plugin's own copy of this type can read
            // entries written by another; changing a key name breaks the other copies.
            var entry = new Hashtable {
                ["id"] = id, ["name"] = name, ["label"] = label, ["base"] = baseType,
                ["nightOnly"] = nightOnly, ["weight"] = weight, ["overrides"] = overrides,
            };
            // Duplicate ids are not rejected here; the list keeps both entries, and uniqueness is
            // left to the registering mods.
            Registry().Add(entry);
        }

        /// Le registre du domaine (ArrayList), créé au premier accès.
        public static ArrayList Registry()
        {
            // The registry lives in the AppDomain store, so every plugin sees one shared list; the
            // first caller to reach this creates it.
            var result = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            if (result == null)
            {
                result = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, result);
            }
            return result;
        }

        /// Le temps courant. -1 tant que personne ne l'a publié.
        public static int Current
        {
            get
            {
                var getter = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                // Returns -1 until some plugin has called Publish, so callers must treat negative
                // values as no weather.
                return getter == null ? -1 : getter();
            }
        }

        /// Force le temps courant.
        public static void Force(int id)
        {
            var action = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            // Force does nothing until a weather plugin has published its action; no error is
            // raised.
            if (action != null)
            {
                action(id);
            }
        }

        /// Force le temps du PROCHAIN tirage seulement.
        public static void ForceNext(int id)
        {
            var action = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (action != null)
            {
                action(id);
            }
        }

        /// Publie une fonction qui impose la température (°C).
        public static void OverrideTemperature(Func<float> temperature)
        {
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        /// La température imposée (°C). NaN tant que rien n'est posé.
        public static float TemperatureOverride
        {
            get
            {
                var getter = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                // NaN means no override; compare with float.IsNaN, since NaN never equals itself.
                return getter == null ? float.NaN : getter();
            }
        }

        public static float Temperature
        {
            // Only a boxed float under this key counts; any other stored type reads as NaN.
            get { return AppDomain.CurrentDomain.GetData(TemperatureKey) is float value ? value : float.NaN; }
        }

        /// <summary>
        /// Each call replaces the functions published by an earlier caller; the last publisher
        /// wins.
        /// </summary>
        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
