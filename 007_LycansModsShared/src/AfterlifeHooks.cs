using System;
using System.Collections;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Sections que les mods ajoutent au menu de l'au-delà (ce que les morts peuvent faire) :
    /// le menu (<see cref="AfterlifeMenu"/>) les construit dans l'ordre, dans une boîte à lui, et les rafraîchit.
    /// </summary>
    public static class AfterlifeHooks
    {
        /// <summary>
        /// An ArrayList of Hashtables (id, fr, en, build, refresh, order) in AppDomain data, kept
        /// sorted by order.
        /// </summary>
        private const string SectionsKey = "lycans.afterlife.sections";

        /// <summary>
        /// build reçoit la boîte de la section une fois construite ; refresh est rappelé quand le
        /// menu se met à jour ; order trie les sections (les plus petits d'abord).
        /// Ajouter de nouveau un id remplace l'ancienne section.
        /// </summary>
        public static void AddSection(string id, string titleFr, string titleEn,
            Action<Transform> build, Action refresh, int order)
        {
            ArrayList sections = Sections();
            for (int i = sections.Count - 1; i >= 0; i--)
            {
                Hashtable old = sections[i] as Hashtable;
                if (old != null && (old["id"] as string) == id) sections.RemoveAt(i);
            }
            Hashtable entry = new Hashtable
            {
                ["id"] = id, ["fr"] = titleFr, ["en"] = titleEn,
                ["build"] = build, ["refresh"] = refresh, ["order"] = order
            };
            // Inserted after every section of the same or a lower order, so equal orders keep
            // their adding order.
            int at = 0;
            while (at < sections.Count && sections[at] is Hashtable other && other["order"] is int o && o <= order) at++;
            sections.Insert(at, entry);
            AfterlifeMenu.EnsureInstalled();
        }

        internal static ArrayList Sections()
        {
            ArrayList list = AppDomain.CurrentDomain.GetData(SectionsKey) as ArrayList;
            if (list == null)
            {
                list = new ArrayList();
                AppDomain.CurrentDomain.SetData(SectionsKey, list);
            }
            return list;
        }
    }
}
