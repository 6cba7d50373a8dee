// Stand-in for Unity's rendering objects: meshes, materials, shaders, renderers and colliders keep what
// is set on them and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        /// <summary>Every shader name resolves to one shared placeholder shader of that name.</summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out Shader shader)) Known[name] = shader = new Shader { name = name };
            return shader;
        }
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Mesh : Object { }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; }
        public Shader shader { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Collider : Component { public bool enabled { get; set; } = true; public bool isTrigger { get; set; } }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }

    public struct Matrix4x4
    {
        public static Matrix4x4 identity => default;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => default;
        public Matrix4x4 inverse => this;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Resources
    {
        /// <summary>Loaded assets that FindObjectsOfType also returns.</summary>
        internal static readonly List<Object> Loaded = new List<Object>();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "Game";
        public bool IsValid() => true;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}

namespace UnityEngine
{
    public class Font : Object { }
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }
}
