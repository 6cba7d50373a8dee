// Stand-in for Unity's terrains: a height field, painted layers (alphamaps) and grass details kept in
// memory; heights and steepness are read from the field. Nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
        public float smoothness { get; set; }
        public float metallic { get; set; }
    }

    public enum DetailRenderMode { Grass = 2 }

    public sealed partial class DetailPrototype
    {
        public DetailPrototype(DetailPrototype other)
        {
            prototype = other.prototype; prototypeTexture = other.prototypeTexture; usePrototypeMesh = other.usePrototypeMesh;
            minWidth = other.minWidth; maxWidth = other.maxWidth; minHeight = other.minHeight; maxHeight = other.maxHeight;
            noiseSpread = other.noiseSpread; healthyColor = other.healthyColor; dryColor = other.dryColor; renderMode = other.renderMode;
        }
        public GameObject prototype { get; set; }
        public Texture2D prototypeTexture { get; set; }
        public bool usePrototypeMesh { get; set; }
        public float minWidth { get; set; } = 1f;
        public float maxWidth { get; set; } = 2f;
        public float minHeight { get; set; } = 1f;
        public float maxHeight { get; set; } = 2f;
        public float noiseSpread { get; set; } = 0.1f;
        public Color healthyColor { get; set; } = new Color(0.26f, 0.98f, 0.16f, 1f);
        public Color dryColor { get; set; } = new Color(0.8f, 0.74f, 0.1f, 1f);
        public DetailRenderMode renderMode { get; set; } = DetailRenderMode.Grass;
    }

    /// <summary>
    /// Heights are kept normalised (0..1 of size.y) on a square grid of heightmapResolution points over
    /// size.x by size.z; alphamaps hold one weight per painted layer.
    /// </summary>
    public sealed partial class TerrainData : Object
    {
        private float[,] _heights = new float[33, 33];
        /// <summary>
        /// The alphamaps stay 16 by 16, with no resolution setting as Unity has; only the layer
        /// dimension changes, through terrainLayers.
        /// </summary>
        private float[,,] _alphamaps = new float[16, 16, 0];
        private TerrainLayer[] _layers = new TerrainLayer[0];
        private DetailPrototype[] _details = new DetailPrototype[0];

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int heightmapResolution
        {
            get => _heights.GetLength(0);
            // Any value from 33 to 4097 is kept as given, and the grid restarts flat at 0. Unity
            // instead rounds the resolution to a power of two plus one.
            set { int n = Mathf.Clamp(value, 33, 4097); _heights = new float[n, n]; }
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++) _heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
        }
        /// <summary>The height in world units at normalised coordinates, bilinear between grid points.</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            int n = heightmapResolution - 1;
            float fx = Mathf.Clamp01(x) * n, fy = Mathf.Clamp01(y) * n;
            int x0 = Math.Min((int)fx, n - 1), y0 = Math.Min((int)fy, n - 1);
            float tx = fx - x0, ty = fy - y0;
            float h = Mathf.Lerp(Mathf.Lerp(_heights[y0, x0], _heights[y0, x0 + 1], tx), Mathf.Lerp(_heights[y0 + 1, x0], _heights[y0 + 1, x0 + 1], tx), ty);
            return h * size.y;
        }
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            int n = heightmapResolution - 1;
            float du = 1f / n, dx = size.x / n, dz = size.z / n;
            float hx = GetInterpolatedHeight(x + du, y) - GetInterpolatedHeight(x - du, y);
            float hz = GetInterpolatedHeight(x, y + du) - GetInterpolatedHeight(x, y - du);
            return new Vector3(-hx / (2f * dx), 1f, -hz / (2f * dz)).normalized;
        }
        /// <summary>The slope in degrees at normalised coordinates.</summary>
        public float GetSteepness(float x, float y) => Vector3.Angle(GetInterpolatedNormal(x, y), Vector3.up);

        public int alphamapWidth => _alphamaps.GetLength(1);
        public int alphamapHeight => _alphamaps.GetLength(0);
        public int alphamapLayers => _alphamaps.GetLength(2);
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            var r = new float[height, width, alphamapLayers];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < alphamapLayers; l++) r[j, i, l] = _alphamaps[y + j, x + i, l];
            return r;
        }
        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            if (map.GetLength(2) != alphamapLayers) throw new ArgumentException("X or Y base out of bounds. Setting up to " + map.GetLength(2) + " layers while the terrain has " + alphamapLayers);
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                    for (int l = 0; l < alphamapLayers; l++) _alphamaps[y + j, x + i, l] = map[j, i, l];
        }

        /// <summary>Setting the layers resizes the alphamaps (a new layer starts at weight 0; the first at 1).</summary>
        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])_layers.Clone();
            set
            {
                int before = _layers.Length;
                _layers = (TerrainLayer[])(value ?? new TerrainLayer[0]).Clone();
                _alphamaps = Resized(_alphamaps, alphamapHeight, alphamapWidth, _layers.Length);
                if (before == 0 && _layers.Length > 0)
                    for (int j = 0; j < alphamapHeight; j++) for (int i = 0; i < alphamapWidth; i++) _alphamaps[j, i, 0] = 1f;
            }
        }
        private static float[,,] Resized(float[,,] from, int h, int w, int layers)
        {
            var r = new float[h, w, layers];
            for (int j = 0; j < Math.Min(h, from.GetLength(0)); j++)
                for (int i = 0; i < Math.Min(w, from.GetLength(1)); i++)
                    for (int l = 0; l < Math.Min(layers, from.GetLength(2)); l++) r[j, i, l] = from[j, i, l];
            return r;
        }

        public DetailPrototype[] detailPrototypes
        {
            get => (DetailPrototype[])_details.Clone();
            set => _details = (DetailPrototype[])(value ?? new DetailPrototype[0]).Clone();
        }
    }

    public partial class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        public static Terrain[] activeTerrains => FindObjectsOfType<Terrain>();

        /// <summary>The ground's height at a world position, relative to the terrain's own height.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            Vector3 local = worldPosition - transform.position, s = terrainData.size;
            return terrainData.GetInterpolatedHeight(s.x != 0f ? local.x / s.x : 0f, s.z != 0f ? local.z / s.z : 0f);
        }
    }

    /// <summary>Rays meet the terrain's height field (marched along, then refined).</summary>
    public partial class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override void OnAttached() { terrainData = gameObject.GetComponent<Terrain>()?.terrainData; }

        private float Ground(Vector3 p, out bool inside)
        {
            Vector3 local = p - transform.position, s = terrainData.size;
            inside = local.x >= 0f && local.z >= 0f && local.x <= s.x && local.z <= s.z;
            return transform.position.y + terrainData.GetInterpolatedHeight(s.x != 0f ? local.x / s.x : 0f, s.z != 0f ? local.z / s.z : 0f);
        }

        /// <summary>
        /// Unity tests the height field directly. Here the ray is stepped about half a grid cell at
        /// a time, at least 0.05 units, and the crossing is refined by 24 halvings. For example, a
        /// size of 1000 at resolution 33 gives a step of 1000 / 32 * 0.5 = 15.625, so ground
        /// features narrower than a step can be passed over.
        /// </summary>
        internal override bool Cast(Vector3 origin, Vector3 dir, float inflate, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.up;
            if (terrainData == null) return false;
            Bounds box = WorldBounds;
            box.Expand(inflate * 2f + 0.01f);
            var ray = new Ray(origin, dir);
            if (!box.IntersectRay(ray, out float enter)) return false;
            Vector3 s = terrainData.size;
            float step = Mathf.Max(0.05f, Mathf.Min(s.x, s.z) / Mathf.Max(1, terrainData.heightmapResolution - 1) * 0.5f);
            float reach = enter + box.size.magnitude;
            float prevT = enter;
            float prevGap = origin.y + dir.y * enter - inflate - Ground(origin + dir * enter, out _);
            if (prevGap <= 0f && enter == 0f) return false; // starts under the ground
            for (float t = enter + step; t <= reach; t += step)
            {
                Vector3 p = origin + dir * t;
                float gap = p.y - inflate - Ground(p, out bool inside);
                if (inside && gap <= 0f)
                {
                    float lo = prevT, hi = t;
                    for (int k = 0; k < 24; k++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 m = origin + dir * mid;
                        if (m.y - inflate - Ground(m, out _) > 0f) lo = mid; else hi = mid;
                    }
                    distance = hi;
                    Vector3 at = origin + dir * hi - transform.position;
                    normal = terrainData.GetInterpolatedNormal(at.x / s.x, at.z / s.z);
                    return true;
                }
                prevT = t; prevGap = gap;
            }
            return false;
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            if (terrainData == null) return position;
            Bounds b = WorldBounds;
            Vector3 p = new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), 0f, Mathf.Clamp(position.z, b.min.z, b.max.z));
            float ground = Ground(p, out _);
            return position.y <= ground && b.Contains(new Vector3(position.x, b.center.y, position.z)) ? position : new Vector3(p.x, ground, p.z);
        }
        internal override Bounds WorldBounds => terrainData == null ? base.WorldBounds : new Bounds(transform.position + terrainData.size * 0.5f, terrainData.size);
    }
}
