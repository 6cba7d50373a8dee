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

        /// <summary>
        /// Événements déjà lancés depuis la dernière tombée de la nuit, dans l'ordre : un grand
        /// événement par cycle jour/nuit.
        /// </summary>
        private static readonly List<string> Started = new List<string>();
        private static bool _cycleHooked;

        public static void Publish(string name, Func<bool> active) { Active[name] = active; }

        /// <summary>Note que <paramref name="name"/> vient de commencer : il occupe ce cycle.</summary>
        public static void MarkStarted(string name)
        {
            if (!_cycleHooked)
            {
                _cycleHooked = true;
                // Each nightfall opens a new cycle; marks only start once an event has begun, so
                // hooking on the first mark misses no reset that matters.
                LightingRules.OnNightChanged(0, "EventLock", ctx =>
                {
                    if (ctx.IsNightTime) Started.Clear();
                });
            }
            if (!Started.Contains(name)) Started.Add(name);
        }

        /// <summary>
        /// Le nom du premier événement lancé ce cycle, sinon null. Celui de
        /// <paramref name="self"/> compte aussi : un événement ne revient pas deux fois le même cycle.
        /// </summary>
        public static string UsedThisCycle(string self)
        {
            return Started.Count > 0 ? Started[0] : null;
        }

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
