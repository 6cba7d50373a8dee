using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace LycansMods.Shared
{
    /// <summary>
    /// Mode développeur : le réglage « ModeDev » (section « Général ») du fichier de config de
    /// Lycans Core. Un mod au statut « stable » se charge toujours ; un mod « test » (en
    /// développement) ne se charge qu'en mode DEV. Tous les joueurs doivent avoir le même réglage.
    /// </summary>
    public static class DevMode
    {
        private const string CoreConfig = "lycans.core.cfg";
        private static readonly HashSet<string> LoadedDevMods = new HashSet<string>();
        private static DateTime _readAt;
        private static bool _enabled;

        /// <summary>ModeDev = true dans lycans.core.cfg (relu quand le fichier change).</summary>
        public static bool Enabled
        {
            get
            {
                string path = Path.Combine(Paths.ConfigPath, CoreConfig);
                DateTime written = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                if (written != _readAt)
                {
                    _readAt = written;
                    _enabled = written != DateTime.MinValue && Read(path);
                }
                return _enabled;
            }
        }

        private static bool Read(string path)
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (section == "Général" && line.StartsWith("ModeDev") && line.Contains("="))
                    return line.Substring(line.IndexOf('=') + 1).Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Décide si le plug-in se charge. Refusé : le plug-in est désactivé (ni Update ni
        /// réseau) et le refus est journalisé ; l'appelant arrête alors son Awake.
        /// </summary>
        public static bool Guard(BaseUnityPlugin plugin, string name, string status)
        {
            bool dev = !string.Equals(status, "stable", StringComparison.OrdinalIgnoreCase);
            if (!dev) return true;
            if (Enabled)
            {
                LoadedDevMods.Add(name);
                return true;
            }
            plugin.enabled = false;
            Log.InfoFor(plugin.GetType().Assembly, name + " : mod en développement (" + status + "), non chargé. Mettre « ModeDev = true » dans " + CoreConfig + " pour le charger.");
            return false;
        }

        /// <summary>Le mod de ce nom est chargé grâce au mode DEV (statut autre que « stable »).</summary>
        public static bool IsLoadedDevMod(string name) => LoadedDevMods.Contains(name);
    }
}
