using System.Collections.Generic;
using System.Linq;

namespace LycansMods.Shared
{
    /// <summary>Capacités déclarées par les mods chargés (« item:spatula », « role:Rat »…).</summary>
    public static class ModRegistry
    {
        private static readonly Dictionary<string, List<string>> Mods = new Dictionary<string, List<string>>();

        public static void Register(string guid, params string[] capabilities)
        {
            if (!Mods.TryGetValue(guid, out List<string> list)) Mods[guid] = list = new List<string>();
            foreach (string capability in capabilities)
                if (!list.Contains(capability)) list.Add(capability);
        }

        /// <summary>Toutes les capacités de tous les mods, sans doublon.</summary>
        public static IEnumerable<string> AllCapabilities() => Mods.Values.SelectMany(c => c).Distinct();
    }
}
