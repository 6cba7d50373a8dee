using System;

namespace LycansMods.Shared
{
    public static class WeatherHooks
    {
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        /// <summary>The weather mod stores the boxed float itself under this key, every frame.</summary>
        private const string TemperatureKey = "lycans.weather.temperature";

        /// <summary>
        /// overrides : symboles de WeatherVfxManager.WeatherSettings (float) à appliquer
        /// quand ce temps est actif — nommé, pas positionnel, vu le nombre de réglages.
        /// </summary>
        public static void Register(int id, string name, string label, int baseType,
            bool nightOnly, Func<int> weight, System.Collections.Generic.Dictionary<string, float> overrides)
        {
            // Named keys in a Hashtable so readers in other assemblies need no shared entry type.
            System.Collections.Hashtable entry = new System.Collections.Hashtable
            {
                ["id"] = id, ["name"] = name, ["label"] = label, ["base"] = baseType,
                ["nightOnly"] = nightOnly, ["weight"] = weight, ["overrides"] = overrides
            };
            // Duplicate ids are not checked; registering the same id twice keeps both entries.
            Registry().Add(entry);
        }

        /// <summary>
        /// An ArrayList in AppDomain data is shared by all mods that register extra weathers.
        /// </summary>
        public static System.Collections.ArrayList Registry()
        {
            System.Collections.ArrayList list = AppDomain.CurrentDomain.GetData(RegistryKey)
                as System.Collections.ArrayList;
            if (list == null)
            {
                list = new System.Collections.ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, list);
            }
            return list;
        }

        public static int Current
        {
            get
            {
                Func<int> f = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                // -1 when the weather mod is not loaded.
                return f == null ? -1 : f();
            }
        }

        public static void Force(int id)
        {
            Action<int> f = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            // Force and ForceNext do nothing until the weather mod has published them.
            if (f != null) f(id);
        }

        public static void ForceNext(int id)
        {
            Action<int> f = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (f != null) f(id);
        }

        /// <summary>
        /// Publie une température extérieure imposée (la Chasse sauvage…). Le fournisseur rend NaN
        /// quand il n'impose rien ; un nouvel appel remplace l'ancien.
        /// </summary>
        public static void OverrideTemperature(Func<float> temperature)
        {
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        /// <summary>La température imposée, NaN s'il n'y en a pas.</summary>
        public static float TemperatureOverride
        {
            get
            {
                Func<float> f = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                return f == null ? float.NaN : f();
            }
        }

        /// <summary>La température extérieure publiée par le mod météo, en degrés ; NaN sans lui.</summary>
        public static float Temperature
        {
            get
            {
                object value = AppDomain.CurrentDomain.GetData(TemperatureKey);
                // Only a boxed float counts; anything else stored under this key reads as NaN.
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
