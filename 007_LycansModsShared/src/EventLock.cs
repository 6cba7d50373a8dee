using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Grands événements (Bête, Ka Maudite, Chasse sauvage…) : chacun publie quand il est actif,
    /// pour qu'un autre ne démarre pas en même temps.
    /// </summary>
    public static class EventLock
    {
        private static readonly Dictionary<string, Func<bool>> Active = new Dictionary<string, Func<bool>>();

        public static void Publish(string name, Func<bool> active) { Active[name] = active; }

        /// <summary>Le nom d'un autre événement actif que <paramref name="self"/>, sinon null.</summary>
        public static string OtherActive(string self)
        {
            foreach (KeyValuePair<string, Func<bool>> entry in Active)
            {
                if (entry.Key == self) continue;
                bool on;
                try { on = entry.Value(); }
                catch (Exception) { on = false; }
                if (on) return entry.Key;
            }
            return null;
        }
    }
}
