using System;
using System.Collections;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Registre weather extensible, publié par le mod Lycans.Weather et consommé par les mods d'ambiance.
    /// Un mod déclare un état physique (id, nom, type de base compatible avec le geste), un poids de sélection et ses surcharges.
    /// </summary>
    public static class WeatherHooks
    {
        // AppDomain.CurrentDomain est l'unique porte commune aux mods : chaque assembly BepInEx peut y lire
        // et y publier sans référence directe ni ordre de chargement.
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        private const string TemperatureKey = "lycans.weather.temperature";

        /// <summary>Déclare un état weather additionnel avant le chargement des modules Lycans.Weather.</summary>
        public static void Register(int id, string name, string label, int baseType, bool nightOnly, Func<int> weight, Dictionary<string, float> overrides)
        {
            // Entries are untyped hashtables so that any assembly can read them without
            // referencing this type.
            Hashtable e = new Hashtable();
            e["id"] = id;
            e["name"] = name;
            e["label"] = label;
            e["base"] = baseType;
            e["nightOnly"] = nightOnly;
            e["weight"] = weight;
            e["overrides"] = overrides;
            // Ids are not checked, so registering the same id twice adds two entries.
            Registry().Add(e);
        }

        /// <summary>Liste mutable des états enregistrés, créée au premier accès.</summary>
        public static ArrayList Registry()
        {
            // The list is shared across assemblies through AppDomain data, so every mod sees the
            // same instance.
            ArrayList registry = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            if (registry == null)
            {
                registry = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, registry);
            }
            return registry;
        }

        /// <summary>État weather actuellement appliqué, ou -1 si le module hôte n'est pas chargé.</summary>
        public static int Current
        {
            get
            {
                Func<int> probe = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                // The value stays -1 until Publish has run.
                return probe == null ? -1 : probe();
            }
        }

        /// <summary>Demande l'activation immédiate d'un état enregistré.</summary>
        public static void Force(int id)
        {
            Action<int> force = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            // Before Publish, a force request is silently dropped.
            if (force != null) force(id);
        }

        /// <summary>Demande l'état du prochain cycle sans modifier le temps courant.</summary>
        public static void ForceNext(int id)
        {
            Action<int> force = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (force != null) force(id);
        }

        /// <summary>Déclare la température officielle appliquée aux effets climatiques.</summary>
        public static void OverrideTemperature(Func<float> temperature)
        {
            // The last caller replaces any earlier override. A null argument removes it, and
            // TemperatureOverride then returns NaN.
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        /// <summary>Température officielle demandée, ou NaN si aucun module ne la surcharge.</summary>
        public static float TemperatureOverride
        {
            get
            {
                Func<float> temperature = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                return temperature == null ? float.NaN : temperature();
            }
        }

        /// <summary>Température publiée par Lycans.Weather, ou NaN sans module actif.</summary>
        public static float Temperature
        {
            get
            {
                object value = AppDomain.CurrentDomain.GetData(TemperatureKey);
                // Anything other than a boxed float, including a missing value, reads as NaN.
                return value is float ? (float)value : float.NaN;
            }
        }

        /// <summary>Publie les points d'accès une fois le gestionnaire weather démarré.</summary>
        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            // All three access points are set together, so Current, Force and ForceNext become
            // available at the same moment.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
