using System;
using System.Collections;

namespace LycansMods.Shared
{
    /// <summary>
    /// Registre des grands événements de nuit (Ka Maudite…) : chacun dit s'il peut commencer et
    /// comment le déclencher, pour qu'un meneur (commande, vote, tirage) le lance sans dépendre de
    /// son mod.
    /// </summary>
    public static class EventHooks
    {
        /// <summary>
        /// An ArrayList of Hashtables (id, fr, en, canStart, start) in AppDomain data, like the
        /// weather registry.
        /// </summary>
        private const string RegistryKey = "lycans.events.registry";

        /// <summary>
        /// canStart : l'événement peut-il commencer maintenant ; start : le déclenche, vrai s'il
        /// est lancé. Enregistrer de nouveau un id remplace l'ancienne entrée.
        /// </summary>
        public static void Register(string id, string labelFr, string labelEn,
            Func<bool> canStart, Func<bool> start)
        {
            ArrayList registry = Registry();
            for (int i = registry.Count - 1; i >= 0; i--)
            {
                Hashtable old = registry[i] as Hashtable;
                if (old != null && (old["id"] as string) == id) registry.RemoveAt(i);
            }
            registry.Add(new Hashtable
            {
                ["id"] = id, ["fr"] = labelFr, ["en"] = labelEn,
                ["canStart"] = canStart, ["start"] = start
            });
        }

        private static ArrayList Registry()
        {
            ArrayList list = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            if (list == null)
            {
                list = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, list);
            }
            return list;
        }
    }
}
