/*
 * Loads Unity asset bundles from mod-relative paths and fetches assets from them. Both public
 * helpers go through Bundle, which checks a cache, resolves the path and loads the file. If
 * loading fails, Bundle falls back to an already loaded bundle whose name matches the file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LycansMods.Shared.Skins
{
    internal static class SkinFiles
    {
        /// <summary>
        /// Keyed by the relative path as given, ignoring case; failed loads are stored as null
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        public static T FirstAsset<T>(string relativePath) where T : UnityEngine.Object
        {
            AssetBundle bundle = Bundle(relativePath);
            if (bundle == null)
                return null;
            // Only the first asset of type T in the bundle's order is returned, or null if there
            // is none.
            UnityEngine.Object[] assets = bundle.LoadAllAssets<T>();
            if (assets == null || assets.Length == 0)
                return null;
            return assets[0] as T;
        }

        public static T Asset<T>(string relativePath, string name) where T : UnityEngine.Object
        {
            AssetBundle bundle = Bundle(relativePath);
            return bundle == null ? null : bundle.LoadAsset<T>(name);
        }

        private static AssetBundle Bundle(string relativePath)
        {
            AssetBundle bundle;
            // A cached null counts as a miss, so a failed path is retried on every call.
            if (Bundles.TryGetValue(relativePath, out bundle) && bundle != null)
                return bundle;

            string resolved = Resolve(relativePath);
            if (resolved == null)
            {
                Log.Warning("[Skins] Fichier introuvable : " + relativePath);
                return null;
            }

            bundle = AssetBundle.LoadFromFile(resolved);
            // When LoadFromFile yields null, for example because the bundle is already loaded, the
            // scan matches by file name without extension. For example, kaida.model matches a
            // bundle named kaida, and the last match wins.
            if (bundle == null)
            {
                string expectedName = Path.GetFileNameWithoutExtension(resolved);
                foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
                    if (loaded != null && string.Equals(loaded.name, expectedName, StringComparison.OrdinalIgnoreCase))
                        bundle = loaded;
            }
            Bundles[relativePath] = bundle;
            return bundle;
        }

        private static string Resolve(string relativePath)
        {
            return ModFiles.Resolve(relativePath);
        }
    }
}
