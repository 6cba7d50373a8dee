/*
 * Loads assets from asset bundles whose paths ModFiles resolves. Each opened bundle is kept in a
 * cache keyed by relative path, ignoring case. FirstAsset and Asset both go through Bundle and
 * return null when no bundle is available.
 */
using System.IO;
using UnityEngine;

namespace LycansMods.Shared.Skins;

/// <summary>
/// Loads assets from bundles resolved through ModFiles; bundles are cached per path.
/// FirstAsset returns the first asset of T in the bundle, or null.
/// </summary>
internal static class SkinFiles
{
    private static readonly System.Collections.Generic.Dictionary<string, AssetBundle> Bundles =
        new System.Collections.Generic.Dictionary<string, AssetBundle>(System.StringComparer.OrdinalIgnoreCase);

    public static T FirstAsset<T>(string relativePath) where T : Object
    {
        var bundle = Bundle(relativePath);
        var loaded = bundle != null ? bundle.LoadAllAssets<T>() : null;
        // An empty bundle gives null, the same as a missing one.
        if (loaded == null || loaded.Length == 0)
            return null;
        return loaded[0];
    }

    public static T Asset<T>(string relativePath, string name) where T : Object
    {
        var bundle = Bundle(relativePath);
        return bundle != null ? bundle.LoadAsset<T>(name) : null;
    }

    private static AssetBundle Bundle(string relativePath)
    {
        // A cached null entry fails the check, so loading is retried on every call.
        if (Bundles.TryGetValue(relativePath, out var cached) && cached != null)
            return cached;

        var path = Resolve(relativePath);
        if (path == null)
        {
            Log.Warning($"[Skins] Fichier introuvable : {relativePath}");
            return null;
        }

        var bundle = AssetBundle.LoadFromFile(path);
        if (bundle == null)
        {
            // When LoadFromFile returns null, an already loaded bundle with the same file name,
            // ignoring case and extension, is used instead; the last match wins.
            foreach (var known in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (known != null && string.Equals(known.name, Path.GetFileNameWithoutExtension(path), System.StringComparison.OrdinalIgnoreCase))
                    bundle = known;
            }
        }

        // A null result is stored as well, but the check above ignores it.
        Bundles[relativePath] = bundle;
        return bundle;
    }

    private static string Resolve(string relativePath)
    {
        return ModFiles.Resolve(relativePath);
    }
}
