using System;
using System.Collections;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Pont météo partagé entre mods via les données de l'AppDomain. Les
    /// types ajoutés sont publiés sous forme de Hashtable ; les clés sont
    /// figées et doivent rester rétrocompatibles.
    /// </summary>
    public static class WeatherHooks
    {
        /// <summary>
        /// These keys are shared with other mods through the AppDomain, so renaming any of them
        /// disconnects those mods from this bridge.
        /// </summary>
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        private const string TemperatureKey = "lycans.weather.temperature";

        /// <summary>
        /// Ajoute un type de météo au registre partagé.
        /// </summary>
        /// <param name="weight">poids sous lequel le type entre dans le tirage.</param>
        public static void Register(
            int id, string name, string label, int baseType, bool nightOnly,
            Func<int> weight, Dictionary<string, float> overrides)
        {
            // A Hashtable, not a typed class, so mods built against different copies of this
            // assembly can still read the entry.
            var hashtable = new Hashtable
            {
                ["id"] = id,
                ["name"] = name,
                ["label"] = label,
                ["base"] = baseType,
                ["nightOnly"] = nightOnly,
                ["weight"] = weight,
                ["overrides"] = overrides,
            };
            // Each call appends, so registering the same id twice leaves two entries.
            Registry().Add(hashtable);
        }

        /// <summary>
        /// Creates and stores the list on first use, so every caller in the AppDomain gets the same
        /// list instance.
        /// </summary>
        public static ArrayList Registry()
        {
            ArrayList registry = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            // The check and the store are not locked; two first calls running at once could each
            // store their own list.
            if (registry == null)
            {
                registry = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, registry);
            }
            return registry;
        }

        /// <summary>
        /// Type météo en vigueur, -1 si le pont n'est pas installé.
        /// </summary>
        public static int Current
        {
            get
            {
                // The getter is published as a delegate and is read again on every access, so a
                // republished bridge takes effect at once.
                Func<int> current = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>;
                // -1 stands for "no bridge" and must never be used as a real weather id.
                return current == null ? -1 : current();
            }
        }

        /// <summary>
        /// Force un type sur le cycle en cours, si le pont est installé.
        /// </summary>
        public static void Force(int id)
        {
            // Without a bridge this does nothing, and the caller gets no error.
            Action<int> force = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>;
            if (force != null)
            {
                force(id);
            }
        }

        /// <summary>
        /// Force un type sur le prochain cycle, si le pont est installé.
        /// </summary>
        public static void ForceNext(int id)
        {
            Action<int> force = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>;
            if (force != null)
            {
                force(id);
            }
        }

        /// <summary>
        /// Publie un override de température.
        /// </summary>
        public static void OverrideTemperature(Func<float> temperature)
        {
            // Stores the delegate itself, not its value; it is called each time
            // TemperatureOverride is read. Passing null clears the override.
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        /// <summary>
        /// Override de température publié, NaN s'il n'y en a pas.
        /// </summary>
        public static float TemperatureOverride
        {
            get
            {
                Func<float> temperature =
                    AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>;
                // NaN means "no override"; test for it with float.IsNaN, because NaN never
                // compares equal to itself.
                return temperature == null ? float.NaN : temperature();
            }
        }

        /// <summary>
        /// Température actuelle publiée, NaN si elle n'est pas fournie.
        /// </summary>
        public static float Temperature
        {
            get
            {
                object value = AppDomain.CurrentDomain.GetData(TemperatureKey);
                // Only a boxed float counts; a double or an int stored under this key also reads
                // as NaN.
                return value is float ? (float)value : float.NaN;
            }
        }

        /// <summary>
        /// Publie les trois crochets du pont.
        /// </summary>
        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            // Each hook is stored separately, so readers may see the new current hook before the
            // force hooks are replaced.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
