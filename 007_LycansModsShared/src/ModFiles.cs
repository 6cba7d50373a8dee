using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace LycansMods.Shared
{
    /// <summary>
    /// Fichiers livrés avec les mods (dossier « Assets/… » : placements, réglages, bundles) :
    /// un chemin relatif est cherché à côté du framework, puis à côté de chaque plug-in chargé,
    /// puis dans le dossier des plug-ins.
    /// </summary>
    public static class ModFiles
    {
        /// <summary>
        /// Le dossier des mods : celui de l'assemblage du framework (les plug-ins du pack sont
        /// livrés à côté), sinon le dossier des plug-ins.
        /// </summary>
        public static string ModDirectory
        {
            get
            {
                string location = typeof(ModFiles).Assembly.Location;
                string directory = string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
                return string.IsNullOrEmpty(directory) ? Paths.PluginPath : directory;
            }
        }

        /// <summary>
        /// Le chemin complet d'un fichier existant pour ce chemin relatif, null s'il n'est nulle
        /// part. Un chemin absolu existant est rendu tel quel.
        /// </summary>
        public static string Resolve(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return null;
            try
            {
                if (Path.IsPathRooted(relativePath)) return File.Exists(relativePath) ? Path.GetFullPath(relativePath) : null;
                foreach (string directory in SearchDirectories())
                {
                    string candidate = Path.Combine(directory, relativePath);
                    if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                }
            }
            catch (Exception e)
            {
                // A malformed path or an unreadable folder counts as not found.
                Log.Warning("[ModFiles] « " + relativePath + " » : " + e.Message);
            }
            return null;
        }

        /// <summary>In search order, each folder once.</summary>
        private static List<string> SearchDirectories()
        {
            List<string> directories = new List<string>();
            Add(directories, ModDirectory);
            foreach (PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                if (info != null && !string.IsNullOrEmpty(info.Location)) Add(directories, Path.GetDirectoryName(info.Location));
            }
            Add(directories, Paths.PluginPath);
            return directories;
        }

        private static void Add(List<string> directories, string directory)
        {
            if (string.IsNullOrEmpty(directory)) return;
            string full = Path.GetFullPath(directory);
            foreach (string known in directories)
            {
                if (string.Equals(known, full, StringComparison.OrdinalIgnoreCase)) return;
            }
            directories.Add(full);
        }
    }
}
