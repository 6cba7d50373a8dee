using System;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Placeholder art as code, never shipped assets. No asset bundles: for an
    /// item this is all there is. Materials pick the render-pipeline shader that exists.
    /// </summary>
    public static class ItemVisuals
    {
        /// <summary>Part of a blueprint: one primitive, placed in the item's local space.</summary>
        public sealed class Part
        {
            public PrimitiveType Shape;
            public Vector3 Position;
            public Vector3 Scale;
            public Vector3 Euler;
            public Color Color;

            public Part(PrimitiveType shape, Vector3 position, Vector3 scale, Color color, Vector3 euler = default(Vector3))
            {
                Shape = shape; Position = position; Scale = scale; Color = color; Euler = euler;
            }
        }

        /// <summary>Assemble primitives into a hidden template (child 0 of a CustomItem prefab).</summary>
        public static GameObject Build(string name, params Part[] parts)
        {
            var root = new GameObject(name);
            // Kept inactive so the template itself never renders; copies are made from it.
            root.SetActive(false);
            // Survives scene loads so prefabs built at startup stay valid.
            UnityEngine.Object.DontDestroyOnLoad(root);
            foreach (var part in parts) AddPart(root.transform, part);
            return root;
        }

        public static GameObject AddPart(Transform parent, Part part)
        {
            var go = GameObject.CreatePrimitive(part.Shape);
            // Colliders are stripped so the art never blocks movement or raycasts; the item
            // supplies its own.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = part.Position;
            go.transform.localScale = part.Scale;
            go.transform.localRotation = Quaternion.Euler(part.Euler);
            go.GetComponent<Renderer>().material = Material(part.Color);
            return go;
        }

        public static Material Material(Color color)
        {
            // The first shader found wins, so the same code works under URP or the built-in
            // pipeline.
            var shader = Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Universal Render Pipeline/Simple Lit")
                ?? Shader.Find("Standard");
            var mat = new Material(shader);
            // Both colour names are set because URP shaders use _BaseColor and Standard uses
            // _Color.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            return mat;
        }

        /// <summary>
        /// Inventory icon: a procedural 64x64 sprite, no texture asset. `paint` maps
        /// normalized coordinates (0..1, y=0 at the bottom) to a color.
        /// </summary>
        public static Sprite Icon(Func<float, float, Color> paint)
        {
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Point filtering keeps the hard pixel edges of the procedural drawing.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = paint((x + 0.5f) / size, (y + 0.5f) / size);
            tex.SetPixels(pixels);
            tex.Apply();
            // Pixels per unit equals the size, so the sprite is one unit wide.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
        }

        /// <summary>Distance from (x, y) to the segment a-b. Icon helper.</summary>
        public static float Segment(float x, float y, Vector2 a, Vector2 b)
        {
            var p = new Vector2(x, y);
            var ab = b - a;
            // Projection clamped to 0..1 so points past an end measure to that endpoint; a
            // zero-length segment divides by zero.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
