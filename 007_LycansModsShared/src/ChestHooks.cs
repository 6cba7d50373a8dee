using System;
using System.Collections;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Coffres : le mod des coffres publie leurs fonctions (nombre, position, modèle, ouverture,
    /// dépôt d'un loot rare) et lève deux événements, avant l'ouverture et au remplissage.
    /// Les autres mods (Mimic…) s'y branchent sans dépendre de lui.
    /// </summary>
    public static class ChestHooks
    {
        /// <summary>
        /// The functions live in one Hashtable with named keys (count, position, root, lid, isOpen,
        /// putRare), so the chests mod publishes them in one call.
        /// </summary>
        private const string FunctionsKey = "lycans.chests.functions";
        private const string BeforeOpenKey = "lycans.chests.beforeOpen";
        private const string RefillKey = "lycans.chests.refill";

        public static void Publish(Hashtable functions)
        {
            AppDomain.CurrentDomain.SetData(FunctionsKey, functions);
        }

        /// <summary>Nombre de coffres (0 sans mod des coffres).</summary>
        public static int Count
        {
            get
            {
                Func<int> f = Function("count") as Func<int>;
                return f == null ? 0 : f();
            }
        }

        public static Vector3 Position(int chest)
        {
            Func<int, Vector3> f = Function("position") as Func<int, Vector3>;
            // The world origin without the mod; callers only ask for indices below Count.
            return f == null ? Vector3.zero : f(chest);
        }

        /// <summary>Le modèle du coffre dans la scène (null s'il n'est pas construit).</summary>
        public static Transform Root(int chest)
        {
            Func<int, Transform> f = Function("root") as Func<int, Transform>;
            return f == null ? null : f(chest);
        }

        /// <summary>Le couvercle du coffre (null s'il n'est pas construit).</summary>
        public static Transform Lid(int chest)
        {
            Func<int, Transform> f = Function("lid") as Func<int, Transform>;
            return f == null ? null : f(chest);
        }

        public static bool IsOpen(int chest)
        {
            Func<int, bool> f = Function("isOpen") as Func<int, bool>;
            return f != null && f(chest);
        }

        /// <summary>
        /// Dépose un loot rare (ou mieux) dans un emplacement du coffre — serveur seul.
        /// Faux si rien n'a été déposé.
        /// </summary>
        public static bool PutRareLoot(int chest, int slot)
        {
            Func<int, int, bool> f = Function("putRare") as Func<int, int, bool>;
            return f != null && f(chest, slot);
        }

        /// <summary>
        /// Avant l'ouverture d'un coffre (serveur) : un gestionnaire qui rend vrai prend
        /// l'ouverture à son compte, et le coffre ne s'ouvre pas.
        /// </summary>
        public static void BeforeOpen(Func<PlayerController, int, bool> handler)
        {
            if (handler != null) Handlers(BeforeOpenKey).Add(handler);
        }

        /// <summary>Au remplissage des coffres (serveur) ; l'argument dit si c'est la nuit.</summary>
        public static void OnRefill(Action<bool> handler)
        {
            if (handler != null) Handlers(RefillKey).Add(handler);
        }

        /// <summary>Lève « avant l'ouverture » : vrai si un gestionnaire l'a prise à son compte.</summary>
        public static bool RaiseBeforeOpen(PlayerController player, int chest)
        {
            foreach (object entry in Handlers(BeforeOpenKey).ToArray())
            {
                Func<PlayerController, int, bool> handler = entry as Func<PlayerController, int, bool>;
                if (handler == null) continue;
                try
                {
                    // The first handler that takes the opening stops the others, so one opening
                    // never triggers two mods.
                    if (handler(player, chest)) return true;
                }
                catch (Exception e)
                {
                    Log.Error("[ChestHooks] Avant l'ouverture en erreur : " + e);
                }
            }
            return false;
        }

        public static void RaiseRefill(bool night)
        {
            foreach (object entry in Handlers(RefillKey).ToArray())
            {
                Action<bool> handler = entry as Action<bool>;
                if (handler == null) continue;
                // A failing handler is logged and skipped, so the others still see the refill.
                try { handler(night); }
                catch (Exception e) { Log.Error("[ChestHooks] Remplissage en erreur : " + e); }
            }
        }

        private static object Function(string name)
        {
            Hashtable functions = AppDomain.CurrentDomain.GetData(FunctionsKey) as Hashtable;
            return functions == null ? null : functions[name];
        }

        private static ArrayList Handlers(string key)
        {
            ArrayList list = AppDomain.CurrentDomain.GetData(key) as ArrayList;
            if (list == null)
            {
                list = new ArrayList();
                AppDomain.CurrentDomain.SetData(key, list);
            }
            return list;
        }
    }
}
