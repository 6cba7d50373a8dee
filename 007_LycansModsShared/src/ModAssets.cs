using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Images et modèles livrés avec un mod : une ressource embarquée de l'assemblage (dont le
    /// nom finit par le nom du fichier), sinon le fichier « Assets/… » du mod. Une image ou un
    /// modèle introuvable donne un remplaçant vide, jamais null.
    /// </summary>
    public static class ModAssets
    {
        private const string BundleFolder = "Assets/Bundles/";

        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Une image PNG en sprite carré centré, gardée pour les appels suivants.</summary>
        public static Sprite Icon(Assembly assembly, string file)
        {
            string cacheKey = Key(assembly, file);
            Sprite sprite;
            if (Icons.TryGetValue(cacheKey, out sprite) && sprite != null) return sprite;

            Texture2D texture = null;
            byte[] bytes = Read(assembly, file, "Assets/" + file);
            if (bytes != null)
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the texture to the picture; a failed decode falls back to the
                // blank placeholder below.
                if (!texture.LoadImage(bytes))
                {
                    Log.Warning("[ModAssets] Image « " + file + " » illisible.");
                    texture = null;
                }
            }
            if (texture == null) texture = Blank(file);
            texture.name = Path.GetFileNameWithoutExtension(file);
            sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), Math.Max(1, texture.width));
            sprite.name = texture.name;
            Icons[cacheKey] = sprite;
            return sprite;
        }

        /// <summary>
        /// Le premier modèle (GameObject) d'un bundle du mod ; un bundle n'est ouvert qu'une fois.
        /// Le remplaçant d'un bundle introuvable est un objet vide, gardé d'une scène à l'autre.
        /// </summary>
        public static GameObject FirstPrefab(Assembly assembly, string bundle)
        {
            string cacheKey = Key(assembly, bundle);
            GameObject prefab;
            if (Prefabs.TryGetValue(cacheKey, out prefab) && prefab != null) return prefab;

            AssetBundle loaded = null;
            byte[] bytes = Read(assembly, bundle, null);
            if (bytes != null) loaded = AssetBundle.LoadFromMemory(bytes);
            if (loaded == null)
            {
                string path = ModFiles.Resolve(BundleFolder + bundle) ?? ModFiles.Resolve("Assets/" + bundle);
                if (path != null) loaded = AssetBundle.LoadFromFile(path);
            }
            if (loaded != null)
            {
                GameObject[] all = loaded.LoadAllAssets<GameObject>();
                if (all != null && all.Length > 0) prefab = all[0];
            }
            if (prefab == null)
            {
                Log.Warning("[ModAssets] Modèle « " + bundle + " » introuvable : remplaçant vide.");
                // Active like a bundle's prefab, so its copies are active too; empty, it draws and
                // blocks nothing where it stands.
                prefab = new GameObject(Path.GetFileNameWithoutExtension(bundle));
                UnityEngine.Object.DontDestroyOnLoad(prefab);
            }
            Prefabs[cacheKey] = prefab;
            return prefab;
        }

        /// <summary>
        /// The embedded resource whose name is the file or ends with ".file", else the mod file at
        /// the given relative path; null when neither exists.
        /// </summary>
        private static byte[] Read(Assembly assembly, string file, string relativePath)
        {
            if (string.IsNullOrEmpty(file)) return null;
            if (assembly != null)
            {
                foreach (string resource in assembly.GetManifestResourceNames())
                {
                    if (!string.Equals(resource, file, StringComparison.OrdinalIgnoreCase)
                        && !resource.EndsWith("." + file, StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    using (MemoryStream copy = new MemoryStream())
                    {
                        if (stream == null) continue;
                        stream.CopyTo(copy);
                        return copy.ToArray();
                    }
                }
            }
            string path = relativePath == null ? null : ModFiles.Resolve(relativePath);
            return path == null ? null : File.ReadAllBytes(path);
        }

        /// <summary>Blank placeholder: a fully transparent square.</summary>
        private static Texture2D Blank(string file)
        {
            Log.Warning("[ModAssets] Image « " + file + " » introuvable : remplaçant vide.");
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        private static string Key(Assembly assembly, string file)
        {
            return (assembly != null ? assembly.GetName().Name : "") + "/" + file;
        }
    }
}
