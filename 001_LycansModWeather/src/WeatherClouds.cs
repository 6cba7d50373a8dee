/*
 * Draws two cloud ceilings as sagging dome meshes that follow the camera, both textured from one
 * shared texture built from fixed-seed noise. Update builds everything on first use and repaints
 * the texture alpha only when coverage has moved by more than 0.02, and at most every 0.4 seconds.
 * Each frame it places each layer above the camera, scrolls that layer's Offset along a wind
 * direction, and recomputes the UVs from world position, so the pattern stays put in the world
 * while the mesh moves. Paint keeps a CPU copy of the alpha in _alpha. Occlusion samples that copy
 * along the light direction with the same offset and tile mapping. Hide turns the layers off, and
 * the next Update turns them back on when coverage exceeds 0.02.
 */
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Weather
{
    /// <summary>Voile de nuages : deux couches de bruit défilant dans la direction du vent.</summary>
    internal sealed class WeatherClouds
    {
        private const int Grid = 40;
        private const int TextureSize = 256;

        /// <summary>
        /// Per-layer state. Height is the distance above the camera, Size is the mesh width, Tile
        /// is the world distance per texture repeat, SpeedFactor scales the scroll speed, and
        /// Offset is the scroll accumulated so far.
        /// </summary>
        private sealed class Layer
        {
            public GameObject Root;
            public Mesh Mesh;
            public Vector3[] Vertices;
            public Vector2[] Uvs;
            public float Height, Size, Tile, SpeedFactor;
            public Vector2 Offset;
            public Material Material;
        }

        private readonly Layer[] _layers = new Layer[2];
        private Texture2D _texture;
        /// <summary>
        /// _noise is filled once by Build. _alpha mirrors the texture's alpha channel so Occlusion
        /// can read it without a GPU readback.
        /// </summary>
        private float[] _noise, _alpha = new float[TextureSize * TextureSize];
        /// <summary>
        /// Starting at -1 means any first coverage in [0, 1] differs by more than 0.02, which
        /// forces the first Paint.
        /// </summary>
        private float _appliedCoverage = -1f;
        private bool _logged;
        private float _logAt;
        /// <summary>
        /// Starts at 0, so the first paint happens at once. After that it holds repaints at least
        /// 0.4 seconds apart.
        /// </summary>
        private float _nextTextureUpdate;

        public void Update(Camera camera, float coverage, Color color, float speed, float windX)
        {
            if (camera == null)
            {
                return;
            }

            if (_texture == null)
            {
                Build();
            }

            coverage = Mathf.Clamp01(coverage);
            // Repeindre les 65 536 pixels n'est pas gratuit : au compte-gouttes.
            if (Mathf.Abs(coverage - _appliedCoverage) > 0.02f && Time.time >= _nextTextureUpdate)
            {
                _nextTextureUpdate = Time.time + 0.4f;
                _appliedCoverage = coverage;
                Paint(coverage);
            }

            // The direction takes the sign of windX, or +1 when the wind is nearly zero, plus a
            // fixed 0.35 sideways part. For a positive windX, (1, 0.35) normalizes to about
            // (0.944, 0.330).
            var direction = new Vector2(Mathf.Abs(windX) > 0.01f ? Mathf.Sign(windX) : 1f, 0.35f).normalized;
            foreach (var layer in _layers)
            {
                // Both layers share the same visibility test, so they switch on and off together.
                bool visible = coverage > 0.02f;
                if (layer.Root.activeSelf != visible)
                {
                    layer.Root.SetActive(visible);
                }

                if (!visible)
                {
                    continue;
                }

                // La couche suit la caméra : un plafond local.
                var p = camera.transform.position;
                layer.Root.transform.position = new Vector3(p.x, p.y + layer.Height, p.z);
                // The high layer uses SpeedFactor 0.6, so it scrolls slower than the low one.
                layer.Offset += direction * speed * layer.SpeedFactor * Time.deltaTime;
                for (int i = 0; i < layer.Vertices.Length; i++)
                {
                    var v = layer.Vertices[i];
                    // The world position minus the offset, divided by Tile, gives a UV that
                    // repeats every Tile units. For example, with Tile 140 and zero offset, a
                    // vertex at world x 280 gets u = 2.
                    layer.Uvs[i] = new Vector2(
                        (v.x + p.x - layer.Offset.x) / layer.Tile,
                        (v.z + p.z - layer.Offset.y) / layer.Tile);
                }
                layer.Mesh.uv = layer.Uvs;
                var shaded = color;
                shaded.a = 1f;
                // Only the RGB of the given colour is used; opacity comes from the texture alpha
                // and the vertex colours.
                layer.Material.color = shaded;
            }

            // Trace de diagnostic, une seule fois, quelques secondes après le premier affichage.
            if (!_logged && _logAt > 0f && Time.time >= _logAt)
            {
                _logged = true;
                var renderer = _layers[0].Root.GetComponent<MeshRenderer>();
                Log.Info($"[Weather] Nuages : visibles={renderer.isVisible}, actifs={_layers[0].Root.activeInHierarchy}, " +
                         $"hauteur={Mathf.RoundToInt(_layers[0].Root.transform.position.y - camera.transform.position.y)} m, " +
                         $"distance d'affichage={camera.farClipPlane}, shader={renderer.sharedMaterial.shader.name}, " +
                         $"couverture={coverage:0.00}, couleur={_layers[0].Material.color}.");
            }
            // The first Update pass schedules the one-time diagnostic for 3 seconds later, and the
            // block above fires it once that time arrives.
            if (!_logged && _logAt <= 0f)
            {
                _logAt = Time.time + 3f;
            }
        }

        /// <summary>Opacité des nuages devant la lumière.</summary>
        public float Occlusion(Camera camera, Vector3 toLight)
        {
            // It returns 0 before Build, while the layers are hidden, or when the light is below a
            // 0.03 elevation. The last case also avoids dividing by a tiny toLight.y.
            if (camera == null || _layers[0] == null || !_layers[0].Root.activeSelf || toLight.y < 0.03f)
            {
                return 0f;
            }

            float transparency = 1f;
            foreach (var layer in _layers)
            {
                // This scales the light direction to reach each layer's flat height above the
                // camera.
                var point = camera.transform.position + toLight / toLight.y * layer.Height;
                float u = Mathf.Repeat((point.x - layer.Offset.x) / layer.Tile, 1f);
                float v = Mathf.Repeat((point.z - layer.Offset.y) / layer.Tile, 1f);
                // Same mapping as the mesh UVs, wrapped to [0, 1) and turned into a texel index.
                int x = Mathf.Clamp((int)(u * TextureSize), 0, TextureSize - 1);
                int y = Mathf.Clamp((int)(v * TextureSize), 0, TextureSize - 1);
                // The layers' transparencies multiply. Alphas of 0.5 and 0.4 leave 0.5 × 0.6 = 0.3
                // of the light, so the method returns 0.7.
                transparency *= 1f - _alpha[y * TextureSize + x];
            }
            return 1f - transparency;
        }

        public void Hide()
        {
            foreach (var layer in _layers)
            {
                if (layer != null && layer.Root != null)
                {
                    layer.Root.SetActive(false);
                }
            }
        }

        private void Build()
        {
            // The texture repeats so scrolled UVs tile, and it is mipmapped so distant parts of
            // the dome do not shimmer.
            _texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            _noise = Fbm(TextureSize, 5);
            _layers[0] = CreateLayer("WeatherClouds_Low", height: 70f, size: 480f, tile: 140f, speedFactor: 1f);
            _layers[1] = CreateLayer("WeatherClouds_High", height: 95f, size: 520f, tile: 230f, speedFactor: 0.6f);
        }

        /// <summary>
        /// Builds a 41 × 41 vertex grid centred on the layer root and returns it with its state.
        /// The same vertices are reused every frame to rebuild the UVs.
        /// </summary>
        private Layer CreateLayer(string name, float height, float size, float tile, float speedFactor)
        {
            var obj = new GameObject(name);
            Object.DontDestroyOnLoad(obj);
            var mesh = new Mesh { name = name };
            const int n = Grid + 1;
            var vertices = new Vector3[n * n];
            var colors = new Color[n * n];
            var triangles = new int[Grid * Grid * 6];
            for (int z = 0; z < n; z++)
            {
                for (int x = 0; x < n; x++)
                {
                    // u and v run from -1 to 1 across the grid, and dome is the radial distance,
                    // capped at 1 past the inscribed circle.
                    float u = x / (float)Grid * 2f - 1f, v = z / (float)Grid * 2f - 1f;
                    float dome = Mathf.Clamp01(Mathf.Sqrt(u * u + v * v));
                    // Vertices sag by dome² × height × 0.75. For the low layer, the rim drops
                    // 52.5, so its edge sits 17.5 above the camera and the ceiling curves down
                    // toward the horizon.
                    vertices[z * n + x] = new Vector3(u * size / 2f, -dome * dome * height * 0.75f, v * size / 2f);
                    // Vertex alpha is 1 inside dome 0.55 and eases to 0 at dome 1, so the rim
                    // fades out. Sprites/Default multiplies vertex colour into the result.
                    colors[z * n + x] = new Color(1f, 1f, 1f, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, dome)));
                }
            }

            int t = 0;
            for (int z = 0; z < Grid; z++)
            {
                for (int x = 0; x < Grid; x++)
                {
                    int i = z * n + x;
                    // There are two triangles per cell, (i, i+1, i+n) and (i+1, i+n+1, i+n), for
                    // 40 × 40 × 6 = 9600 indices.
                    triangles[t++] = i;
                    triangles[t++] = i + 1;
                    triangles[t++] = i + n;
                    triangles[t++] = i + 1;
                    triangles[t++] = i + n + 1;
                    triangles[t++] = i + n;
                }
            }

            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.uv = new Vector2[vertices.Length];
            mesh.RecalculateBounds();
            // This overrides the computed bounds with a box of size × 2·height × size.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(size, height * 2f, size));
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = obj.AddComponent<MeshRenderer>();
            var material = new Material(Shader.Find("Sprites/Default")) { mainTexture = _texture };
            // Devant le ciel, derrière les particules.
            material.renderQueue = 3100;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return new Layer { Root = obj, Mesh = mesh, Vertices = vertices, Uvs = new Vector2[vertices.Length], Height = height, Size = size, Tile = tile, SpeedFactor = speedFactor, Material = material };
        }

        /// <summary>Texture des amas : alpha = forme, RGB = gris d'ombre au cœur des amas.</summary>
        private void Paint(float coverage)
        {
            var pixels = new Color32[TextureSize * TextureSize];
            // Plus il y a de nuages, plus les trous se ferment.
            float low = 1f - coverage;
            for (int i = 0; i < pixels.Length; i++)
            {
                float n = _noise[i];
                // Noise below low - 0.05 gets alpha 0, and noise above low + 0.07 gets full alpha,
                // scaled by 0.75 to 0.97 with coverage. For example, at coverage 0.5 a noise of
                // 0.56 gives smoothstep(0.917) ≈ 0.98 × 0.86 ≈ 0.84.
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(low - 0.05f, low + 0.07f, n)) * Mathf.Lerp(0.75f, 0.97f, coverage);
                // Au ciel plein : voile continu.
                if (coverage > 0.9f)
                {
                    // Between coverage 0.9 and 1 the alpha blends toward a uniform 0.97. At 0.95
                    // it is halfway there.
                    alpha = Mathf.Lerp(alpha, 0.97f, (coverage - 0.9f) * 10f);
                }
                _alpha[i] = alpha;
                // Texels whose noise exceeds the threshold by more than 0.16 get grey 204 instead
                // of white, which darkens cluster cores. Blue gets +6.
                float shade = n - low > 0.16f ? 0.8f : 1f;
                byte v = (byte)(255 * shade);
                pixels[i] = new Color32(v, v, (byte)Mathf.Min(255, v + 6), (byte)(255 * alpha));
            }
            _texture.SetPixels32(pixels);
            _texture.Apply(updateMipmaps: true);
        }

        /// <summary>Bruit de valeurs bilinéaire sur grille répétée, empilé en octaves.</summary>
        private static float[] Fbm(int size, int octaves)
        {
            var result = new float[size * size];
            // The fixed seed produces the same cloud field on every run.
            var rnd = new System.Random(1337);
            float amplitude = 1f, total = 0f;
            for (int o = 0; o < octaves; o++)
            {
                // Octave o uses a grid of 4 << o cells: 4, 8, 16, 32 and 64 for five octaves. Each
                // octave has half the amplitude of the one before.
                int cells = 4 << o;
                var grid = new float[cells * cells];
                for (int i = 0; i < grid.Length; i++)
                {
                    grid[i] = (float)rnd.NextDouble();
                }
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float fx = x / (float)size * cells, fy = y / (float)size * cells;
                        int x0 = (int)fx, y0 = (int)fy;
                        float tx = Smooth(fx - x0), ty = Smooth(fy - y0);
                        // Wrapping the far corner index back to 0 makes each octave tile
                        // seamlessly, which the repeating texture relies on.
                        int x1 = (x0 + 1) % cells, y1 = (y0 + 1) % cells;
                        float a = Mathf.Lerp(grid[y0 * cells + x0], grid[y0 * cells + x1], tx);
                        float b = Mathf.Lerp(grid[y1 * cells + x0], grid[y1 * cells + x1], tx);
                        result[y * size + x] += Mathf.Lerp(a, b, ty) * amplitude;
                    }
                }
                total += amplitude;
                amplitude *= 0.5f;
            }
            // Normaliser le champ sur [0, 1].
            float min = float.MaxValue, max = float.MinValue;
            foreach (float v in result)
            {
                min = Mathf.Min(min, v);
                max = Mathf.Max(max, v);
            }
            for (int i = 0; i < result.Length; i++)
            {
                // The Max with 0.0001 keeps a flat field from dividing by zero.
                result[i] = Mathf.Clamp01((result[i] - min) / Mathf.Max(0.0001f, max - min));
            }
            return result;
        }

        /// <summary>
        /// Cubic smoothstep 3t² - 2t³, with zero slope at both ends so grid cells blend without
        /// creases. For example, t = 0.25 gives 0.156.
        /// </summary>
        private static float Smooth(float t) => t * t * (3f - 2f * t);
    }
}
