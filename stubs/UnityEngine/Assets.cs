// Stand-in for Unity's asset loading and serialisation: Resources, AssetBundle (nothing real is read:
// a bundle gives blank placeholders), JsonUtility (real, through Newtonsoft.Json with Unity's field rules),
// ImageConversion (the image's size is read, its pixels stay blank), scenes (one scene holds every object).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static partial class Resources
    {
        /// <summary>Loaded assets that FindObjectsOfType also returns.</summary>
        internal static readonly List<Object> Loaded = new List<Object>();

        /// <summary>Every object of the type, active or not, assets included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindObjectsOfType(type, true);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
    }

    /// <summary>
    /// A bundle opened from a file that exists: named after the file, it holds no real asset, and each
    /// load gives a blank placeholder of the wanted type (named as asked, or after the bundle); a model
    /// gets the child transforms that the file lists (AssetBundle.Models.cs).
    /// </summary>
    public partial class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Open = new List<AssetBundle>();
        private readonly Dictionary<string, Object> _placeholders = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            string name = Path.GetFileNameWithoutExtension(path);
            // Unity refuses a second bundle of a name already loaded.
            if (Open.Any(b => b != null && string.Equals(b.name, name, StringComparison.OrdinalIgnoreCase))) return null;
            var bundle = new AssetBundle { name = name, _children = File.ReadAllLines(path) };
            Open.Add(bundle);
            return bundle;
        }
        /// <summary>The bundle's name stands for its contents: the same bytes twice are the same bundle (refused).</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            uint h = 2166136261;
            foreach (byte b in binary) h = (h ^ b) * 16777619;
            string name = "bundle-" + h.ToString("x8");
            if (Open.Any(b => b != null && b.name == name)) return null;
            var bundle = new AssetBundle { name = name };
            Open.Add(bundle);
            return bundle;
        }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Open.Where(b => b != null).ToArray();

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string key = type.FullName + "|" + name;
            if (!_placeholders.TryGetValue(key, out Object asset) || asset == null)
            {
                asset = Placeholder(type, Path.GetFileNameWithoutExtension(name));
                if (asset == null) return null;
                if (asset is GameObject model) AddChildren(model);
                _placeholders[key] = asset;
            }
            return asset;
        }
        public T[] LoadAllAssets<T>() where T : Object
        {
            T one = LoadAsset<T>(name);
            return one != null ? new[] { one } : new T[0];
        }
        public bool Contains(string name) => false;

        /// <summary>A blank object of the type: a blank model prefab (out of the scene, AssetBundle.Models.cs), a 2x2 clear texture, an empty clip…</summary>
        private static Object Placeholder(Type type, string name)
        {
            Object o;
            if (type == typeof(Object) || type == typeof(GameObject)) o = BlankModel(name);
            else if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract) return null;
                GameObject go = GameObject.NewAsset(name, type);
                o = go.GetComponent(type);
            }
            else if (type == typeof(Texture2D) || type == typeof(Texture)) o = new Texture2D(2, 2);
            else if (type == typeof(Sprite)) o = Sprite.Create(new Texture2D(2, 2) { name = name }, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
            else if (type == typeof(AudioClip)) o = AudioClip.Create(name, 0, 1, 44100, false);
            else if (type == typeof(Material)) o = new Material(Shader.Find("Standard"));
            else if (type == typeof(Shader)) o = Shader.Find(name);
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) o = ScriptableObject.CreateInstance(type);
            else if (!type.IsAbstract && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null) o = (Object)Activator.CreateInstance(type, true);
            else return null;
            o.name = name;
            if (!(o is GameObject) && !(o is Component)) Resources.Loaded.Add(o);
            return o;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    /// <summary>Unity's rules: public fields and [SerializeField] ones, never properties nor [NonSerialized] fields.</summary>
    public static partial class JsonUtility
    {
        private sealed class UnityFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                // Base class fields first, each class's in declaration order (as Unity writes them).
                var members = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    members.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized && !f.IsInitOnly));
                return members;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                return p;
            }
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFields(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
        };

        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonConvert.DeserializeObject(json, type, Settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    /// <summary>Images are not decoded: the texture takes the PNG or JPEG's size and stays blank.</summary>
    public static partial class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || !ReadSize(data, out int w, out int h)) return false;
            tex.Reinitialize(w, h);
            return true;
        }

        private static bool ReadSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            // PNG: signature, then the IHDR chunk with width and height (big endian).
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return w > 0 && h > 0;
            }
            // JPEG: walk the segments to a start-of-frame marker.
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (d[i + 5] << 8) | d[i + 6];
                        w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }
    }

    public partial class Texture2D
    {
        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data);
    }
}

namespace UnityEngine.SceneManagement
{

    /// <summary>The one scene of the stand-in: every object not kept over loads is in it.</summary>
    public partial struct Scene
    {
        public string name => "Game";
        public bool isLoaded => true;
        public bool IsValid() => true;
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public override bool Equals(object other) => other is Scene s && this == s;
        public override int GetHashCode() => name.GetHashCode();
        public GameObject[] GetRootGameObjects() => GameObject.All.Where(g => !g.Destroyed && g.transform.parent == null && !g.KeptOverLoads).ToArray();
    }

    public static partial class SceneManager
    {
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => default;
        public static Scene GetSceneAt(int index) => default;
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
    public partial class PreserveAttribute : Attribute { }
}
