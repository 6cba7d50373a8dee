/*
 * Shows up to nine cloud sprites on quads that circle the camera at a radius of 185. The quads are
 * created once and share four procedurally painted shapes. Update turns coverage into a wanted
 * count and fades each quad toward visible or hidden depending on whether its index is below that
 * count. For each visible quad it then advances the orbit angle, positions the quad, faces it and
 * tints it. Fading takes about six seconds each way, and quads are deactivated once their fade
 * drops to 0.01 or below.
 */
using System.Collections.Generic;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Weather
{
    /// <summary>Amas cumuliformes flottants : des sprites aux contours irréguliers, tournant lentement autour de la caméra.</summary>
    internal sealed class WeatherCumulus
    {
        private const int Max = 9;
        private const int Shapes = 4;

        /// <summary>
        /// Azimuth is the orbit angle in radians, Speed is in radians per second, and Fade is the
        /// current opacity that Update moves toward its target.
        /// </summary>
        private sealed class Cloud
        {
            public Transform T;
            public Material M;
            public float Azimuth;
            public float Height;
            public float Size;
            public float Speed;
            public float Fade;
        }

        private readonly List<Cloud> _clouds = new List<Cloud>();
        private GameObject _root;

        public void Update(Camera camera, float coverage, Color color)
        {
            if (camera == null)
            {
                return;
            }

            if (_root == null)
            {
                Build();
            }

            // Aucun amas par ciel presque dégagé ni par ciel presque couvert.
            float wanted = coverage < 0.08f || coverage > 0.93f ? 0f : Mathf.Lerp(2f, 9f, Mathf.InverseLerp(0.08f, 0.8f, coverage));
            var p = camera.transform.position;
            for (int i = 0; i < _clouds.Count; i++)
            {
                var c = _clouds[i];
                // The fade changes by at most 1/6 per second, so a full fade in or out takes six
                // seconds.
                c.Fade = Mathf.MoveTowards(c.Fade, i < wanted ? 1f : 0f, Time.deltaTime / 6f);
                bool visible = c.Fade > 0.01f;
                if (c.T.gameObject.activeSelf != visible)
                {
                    c.T.gameObject.SetActive(visible);
                }
                if (!visible)
                {
                    continue;
                }

                c.Azimuth += c.Speed * Time.deltaTime;
                var dir = new Vector3(Mathf.Cos(c.Azimuth), 0f, Mathf.Sin(c.Azimuth));
                // The quad sits on a horizontal circle of radius 185 around the camera, raised by
                // its own Height.
                c.T.position = p + dir * 185f + Vector3.up * c.Height;
                // The quad's forward axis points outward along the radius from the camera.
                c.T.rotation = Quaternion.LookRotation(dir);
                // Width is Size and height is 0.6 × Size, which fits the wide shape textures.
                c.T.localScale = new Vector3(c.Size, c.Size * 0.6f, 1f);
                var shaded = color;
                shaded.a = c.Fade;
                c.M.color = shaded;
            }
        }

        public void Hide()
        {
            if (_root != null)
            {
                foreach (var c in _clouds)
                {
                    c.T.gameObject.SetActive(false);
                }
            }
        }

        private void Build()
        {
            _root = new GameObject("WeatherCumulus");
            Object.DontDestroyOnLoad(_root);
            var shapes = new Texture2D[Shapes];
            for (int i = 0; i < Shapes; i++)
            {
                // Each index gets its own seed, so the four shapes differ but are the same on
                // every run.
                shapes[i] = Shape(seed: i * 31 + 7);
            }
            var rnd = new System.Random(9);
            for (int i = 0; i < Max; i++)
            {
                var obj = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad's collider is removed, leaving only its mesh and renderer.
                Object.Destroy(obj.GetComponent<Collider>());
                obj.name = "Cumulus_" + i;
                obj.transform.SetParent(_root.transform, false);
                // Quad i uses shape i % 4. Queue 3090 draws these before the cloud layers (3100).
                var material = new Material(Shader.Find("Sprites/Default")) { mainTexture = shapes[i % Shapes], renderQueue = 3090 };
                var renderer = obj.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                obj.SetActive(false);
                _clouds.Add(new Cloud
                {
                    T = obj.transform,
                    M = material,
                    Azimuth = (float)(i * 2.399 + rnd.NextDouble() * 0.5),
                    Height = 30f + (float)rnd.NextDouble() * 45f,
                    Size = 70f + (float)rnd.NextDouble() * 60f,
                    Speed = 0.004f + (float)rnd.NextDouble() * 0.006f,
                });
            }
        }

        /// <summary>Amas à base plate et sommet bombé : des lobes empilés, bords durcis en contour découpé, pas en halo diffus.</summary>
        private static Texture2D Shape(int seed)
        {
            var rnd = new System.Random(seed);
            const int w = 256, h = 160;
            var lobes = new List<Vector3>();
            // Next's upper bound is exclusive, so there are 9 to 13 lobes.
            int count = rnd.Next(9, 14);
            for (int k = 0; k < count; k++)
            {
                float x = 0.15f + (float)rnd.NextDouble() * 0.7f;
                float rx = 0.08f + (float)rnd.NextDouble() * 0.14f * (1f - Mathf.Abs(x - 0.5f));
                float ry = 0.3f + rx * .8f + (float)rnd.NextDouble() * 0.12f * (1f - Mathf.Abs(x - 0.5f) * 1.5f);
                // Each lobe stores its centre x, centre y and radius in x, y and z. Lobes near the
                // middle can get larger radii, and a larger radius lifts the centre.
                lobes.Add(new Vector3(x, ry, rx));
            }
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                    float sd = -1f;
                    foreach (var lobe in lobes)
                    {
                        // x is stretched by 1.6, which is 256 / 160, so lobes are round in pixels
                        // despite the wide texture. sd is the largest amount by which the point
                        // lies inside any lobe.
                        float dx = (u - lobe.x) * 1.6f, dy = v - lobe.y;
                        sd = Mathf.Max(sd, lobe.z - Mathf.Sqrt(dx * dx + dy * dy));
                    }
                    if (v < 0.3f) // base plate taillée
                    {
                        // Below v = 0.3 the shape is capped by a line that goes negative under v =
                        // 0.22, which cuts a flat bottom.
                        sd = Mathf.Min(sd, (v - 0.22f) * 0.6f);
                    }
                    // A signed distance of 1/220 ≈ 0.0045 already gives full alpha, so the edge
                    // ramps over about one pixel.
                    float alpha = Mathf.Clamp01(sd * 220f); // bords durs : arête franche, pas d'estompé
                    float lit = v < 0.42f ? 0.78f : 1f; // base plus sombre que le dessus éclairé
                    pixels[y * w + x] = new Color(lit, lit, Mathf.Min(1f, lit + 0.03f), alpha);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(updateMipmaps: true);
            return texture;
        }
    }
}
