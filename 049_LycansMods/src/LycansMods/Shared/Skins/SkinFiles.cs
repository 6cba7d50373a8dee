/*
 * Loads Unity assets from asset bundle files that ModFiles.Resolve finds. Each bundle is cached by
 * its relative path, ignoring case. FirstAsset returns the first asset of the requested type, and
 * Asset looks one up by name. Both return null when no bundle can be had.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LycansMods.Shared.Skins
{
    internal static class SkinFiles
    {
        private static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        public static T FirstAsset<T>(string relativePath) where T : UnityEngine.Object
        {
            AssetBundle bundle = Bundle(relativePath);
            T[] assets = bundle != null ? bundle.LoadAllAssets<T>() : null;
            if (assets == null || assets.Length == 0) return null;
            return assets[0];
        }
        public static T Asset<T>(string relativePath, string name) where T : UnityEngine.Object
        {
            AssetBundle bundle = Bundle(relativePath);
            return bundle != null ? bundle.LoadAsset<T>(name) : null;
        }

        private static AssetBundle Bundle(string relativePath)
        {
            AssetBundle cached;
            // A cached null is skipped, so a bundle that failed before is looked up again on every
            // call.
            if (Bundles.TryGetValue(relativePath, out cached) && cached != null) return cached;
            string file = Resolve(relativePath);
            // A missing file is logged and not cached.
            if (file == null) { Log.Warning("[Skins] Fichier introuvable : " + relativePath); return null; }
            AssetBundle bundle = AssetBundle.LoadFromFile(file);
            // If LoadFromFile gives null, the bundles already loaded are searched for one whose
            // name matches the file name without its extension, ignoring case. The last match
            // wins.
            if (bundle == null)
                foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
                    if (loaded != null && string.Equals(loaded.name, Path.GetFileNameWithoutExtension(file), StringComparison.OrdinalIgnoreCase))
                        bundle = loaded;
            // The result is stored even when it is null, and the check above then ignores that
            // entry.
            Bundles[relativePath] = bundle;
            return bundle;
        }

        private static string Resolve(string relativePath)
        {
            return ModFiles.Resolve(relativePath);
        }
    }
}
