/*
 * Loads Unity AssetBundles through paths resolved by ModFiles and caches each one by its relative
 * path. FirstAsset returns the first asset of the requested type, and Asset loads one asset by
 * name. Both return null when no bundle can be obtained. On a cache miss, Bundle resolves the
 * path, or warns and returns null if nothing is found. Otherwise it loads the file, and if that
 * load fails it falls back to an already-loaded bundle with the same file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LycansMods.Shared.Skins
{
    // Cache des AssetBundle. Jamais déchargés.
    internal static class SkinFiles
    {
        /// <summary>
        /// Keys ignore case, so "Assets/X" and "assets/x" share one cached bundle.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        public static T FirstAsset<T>(string relativePath) where T : UnityEngine.Object
        {
            AssetBundle bundle = Bundle(relativePath);
            T[] all = bundle == null ? null : bundle.LoadAllAssets<T>();
            // A missing bundle, or one holding no asset of type T, yields null rather than an
            // exception.
            return all != null && all.Length > 0 ? all[0] : null;
        }

        public static T Asset<T>(string relativePath, string name) where T : UnityEngine.Object
        {
            AssetBundle bundle = Bundle(relativePath);
            return bundle == null ? null : bundle.LoadAsset<T>(name);
        }

        private static AssetBundle Bundle(string relativePath)
        {
            AssetBundle existing;
            if (Bundles.TryGetValue(relativePath, out existing) && existing != null) return existing;

            string path = Resolve(relativePath);
            if (path == null)
            {
                Log.Warning("[Skins] Fichier introuvable : " + relativePath);
                return null;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                // Même nom de bundle déjà chargé ailleurs : on le réutilise.
                string wanted = Path.GetFileNameWithoutExtension(path);
                foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
                {
                    // The loop does not stop at a match, so if several loaded bundles share the
                    // name, the last one enumerated is used.
                    if (loaded != null && string.Equals(loaded.name, wanted, StringComparison.OrdinalIgnoreCase)) bundle = loaded;
                }
            }
            // The entry is stored even when null; the cache check above treats a null entry as a
            // miss, so a later call tries the load again.
            Bundles[relativePath] = bundle;
            return bundle;
        }

        private static string Resolve(string relativePath)
        {
            return ModFiles.Resolve(relativePath);
        }
    }
}
