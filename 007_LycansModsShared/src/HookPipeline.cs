using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Étapes des mods autour d'une méthode du jeu. Lycans Core installe le hook de la méthode et
    /// appelle <see cref="RunBefore"/> puis <see cref="RunAfter"/> avec un seul dictionnaire de
    /// données (les clés de chaque méthode sont décrites par sa classe *Rules). Les étapes d'une
    /// phase tournent par priorité croissante (à égalité : dans l'ordre d'enregistrement).
    /// Table partagée par AppDomain, comme les autres registres du framework.
    /// </summary>
    public static class HookPipeline
    {
        private const string StepsKey = "lycans.mods.hooks.steps";
        private const string ConflictsKey = "lycans.mods.hooks.conflicts";
        private const string CancelKey = "cancel";

        /// <summary>Booléens déjà boxés : les étapes qui tournent à chaque image n'allouent rien.</summary>
        public static readonly object True = true;
        public static readonly object False = false;

        public static object Box(bool value) { return value ? True : False; }

        /// <summary>Une étape a posé data["cancel"] = true.</summary>
        public static bool IsCancelled(IDictionary<string, object> data)
        {
            object value;
            return data != null && data.TryGetValue(CancelKey, out value) && value is bool cancelled && cancelled;
        }

        /// <summary>
        /// Ajoute une étape. <paramref name="owner"/> nomme le mod (journal, conflits). Deux mods
        /// différents à la même priorité sur la même phase d'une méthode : leur ordre ne dépend que
        /// du chargement, ce qui est noté dans <see cref="ConflictMessages"/>.
        /// </summary>
        public static void Register(string method, int priority, string owner, HookPhase phase,
            Action<IDictionary<string, object>> step)
        {
            if (step == null) return;
            string key = Key(method, phase);
            Dictionary<string, object[][]> table = Steps();
            object[][] steps;
            if (!table.TryGetValue(key, out steps)) steps = new object[0][];

            // [0] priorité, [1] propriétaire, [2] étape ; une nouvelle table remplace l'ancienne, pour
            // qu'un Run en cours continue sur celle qu'il a lue.
            int at = steps.Length;
            for (int i = 0; i < steps.Length; i++)
            {
                int other = (int)steps[i][0];
                string otherOwner = (string)steps[i][1];
                if (other == priority && otherOwner != owner)
                    NoteConflict(method + " (" + (phase == HookPhase.Before ? "avant" : "après") + ", priorité " + priority
                        + ") : " + otherOwner + " / " + owner);
                if (other > priority) { at = i; break; }
            }
            object[][] updated = new object[steps.Length + 1][];
            Array.Copy(steps, 0, updated, 0, at);
            updated[at] = new object[] { priority, owner, step };
            Array.Copy(steps, at, updated, at + 1, steps.Length - at);
            table[key] = updated;
        }

        /// <summary>
        /// Étapes « avant » : elles s'arrêtent dès que l'une annule (data["cancel"]) ; vrai si la
        /// méthode du jeu est annulée.
        /// </summary>
        public static bool RunBefore(string method, IDictionary<string, object> data)
        {
            object[][] steps;
            if (Steps().TryGetValue(Key(method, HookPhase.Before), out steps))
            {
                for (int i = 0; i < steps.Length && !IsCancelled(data); i++) Run(method, steps[i], data);
            }
            return IsCancelled(data);
        }

        /// <summary>Étapes « après » : toutes, même quand la méthode a été annulée.</summary>
        public static void RunAfter(string method, IDictionary<string, object> data)
        {
            object[][] steps;
            if (!Steps().TryGetValue(Key(method, HookPhase.After), out steps)) return;
            for (int i = 0; i < steps.Length; i++) Run(method, steps[i], data);
        }

        /// <summary>Conflits d'ordre entre mods (même méthode, même phase, même priorité).</summary>
        public static IReadOnlyList<string> ConflictMessages
        {
            get { return Conflicts(); }
        }

        private static void Run(string method, object[] step, IDictionary<string, object> data)
        {
            // Une étape en erreur est journalisée (au plus toutes les 10 s) ; les suivantes tournent.
            try { ((Action<IDictionary<string, object>>)step[2])(data); }
            catch (Exception e)
            {
                Log.Throttled("hook." + method + "." + step[1], 10f,
                    "[HookPipeline] " + method + " : étape de « " + step[1] + " » en erreur : " + e);
            }
        }

        private static string Key(string method, HookPhase phase)
        {
            return (phase == HookPhase.Before ? "before:" : "after:") + method;
        }

        private static void NoteConflict(string message)
        {
            List<string> conflicts = Conflicts();
            if (conflicts.Contains(message)) return;
            conflicts.Add(message);
            Log.Warning("[HookPipeline] Même priorité pour deux mods : " + message);
        }

        private static Dictionary<string, object[][]> Steps()
        {
            Dictionary<string, object[][]> table = AppDomain.CurrentDomain.GetData(StepsKey) as Dictionary<string, object[][]>;
            if (table == null)
            {
                table = new Dictionary<string, object[][]>();
                AppDomain.CurrentDomain.SetData(StepsKey, table);
            }
            return table;
        }

        private static List<string> Conflicts()
        {
            List<string> list = AppDomain.CurrentDomain.GetData(ConflictsKey) as List<string>;
            if (list == null)
            {
                list = new List<string>();
                AppDomain.CurrentDomain.SetData(ConflictsKey, list);
            }
            return list;
        }
    }
}
