/*
 * Loads assets from bundle files that ModFiles resolves inside the mod folder, caching each bundle
 * by relative path. The cache key ignores letter case. FirstAsset and Asset both go through the
 * same cached Bundle lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LycansMods.Shared.Skins
{
    /// <summary>Lecture d'un sac d'aspect dans le dossier du mod, avec repli sur un sac déjà chargé du même nom.</summary>
    internal static class SkinFiles
    {
        public static T FirstAsset<T>(string relativePath) where T : Object
        {
            // Returns the first asset of type T, or null when the bundle is missing or holds no
            // asset of that type.
            AssetBundle bundle = Bundle(relativePath); Object[] assets = bundle == null ? null : bundle.LoadAllAssets<T>(); return assets == null || assets.Length == 0 ? null : assets[0] as T;
        }

        public static T Asset<T>(string relativePath, string name) where T : Object
        {
            AssetBundle bundle = Bundle(relativePath); return bundle == null ? null : bundle.LoadAsset<T>(name);
        }

        private static AssetBundle Bundle(string relativePath)
        {
            // Unity's == null is true for destroyed bundles, so a cached null or unloaded entry
            // falls through and is loaded again.
            if (Bundles.TryGetValue(relativePath, out AssetBundle cached) && cached != null) return cached;
            // An unresolved path is not cached, so it is looked up and warned about again on every
            // call.
            string file = Resolve(relativePath); if (file == null) { Log.Warning("[Skins] Fichier introuvable : " + relativePath); return null; }
            AssetBundle bundle = AssetBundle.LoadFromFile(file);
            if (bundle == null)
                foreach (AssetBundle live in AssetBundle.GetAllLoadedAssetBundles())
                    if (live != null && string.Equals(live.name, Path.GetFileNameWithoutExtension(file), StringComparison.OrdinalIgnoreCase)) bundle = live;
            // A null result is stored too, and the check above makes the next call retry it.
            Bundles[relativePath] = bundle; return bundle;
        }

        private static string Resolve(string relativePath) { return ModFiles.Resolve(relativePath); }

        private static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
    }
}
