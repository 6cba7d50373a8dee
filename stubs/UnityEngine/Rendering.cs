// Stand-in for Unity's rendering objects: meshes, materials, shaders, textures, renderers, lights and
// cameras keep what is set on them and draw nothing. Camera projections are real maths on the camera's
// transform; a renderer's bounds come from its mesh and transform.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> Names = new List<string>();

        // The properties the usual shaders declare (name, kind); a shader of another name declares none.
        private static readonly (string, ShaderPropertyType)[] UrpSurface =
        {
            ("_BaseMap", ShaderPropertyType.Texture), ("_BaseColor", ShaderPropertyType.Color), ("_Cutoff", ShaderPropertyType.Range),
            ("_Surface", ShaderPropertyType.Float), ("_Blend", ShaderPropertyType.Float), ("_AlphaClip", ShaderPropertyType.Float),
            ("_SrcBlend", ShaderPropertyType.Float), ("_DstBlend", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float),
            ("_Cull", ShaderPropertyType.Float), ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
        };
        private static readonly (string, ShaderPropertyType)[] UrpLit =
        {
            ("_Smoothness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range), ("_MetallicGlossMap", ShaderPropertyType.Texture),
            ("_BumpScale", ShaderPropertyType.Float), ("_BumpMap", ShaderPropertyType.Texture), ("_OcclusionMap", ShaderPropertyType.Texture),
            ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture),
        };
        private static readonly Dictionary<string, (string, ShaderPropertyType)[]> Declared = new Dictionary<string, (string, ShaderPropertyType)[]>
        {
            ["Universal Render Pipeline/Lit"] = UrpSurface.Concat(UrpLit).ToArray(),
            ["Universal Render Pipeline/Simple Lit"] = UrpSurface.Concat(UrpLit.Where(p => p.Item1 != "_Metallic" && p.Item1 != "_MetallicGlossMap" && p.Item1 != "_OcclusionMap")).ToArray(),
            ["Universal Render Pipeline/Unlit"] = UrpSurface,
            ["Universal Render Pipeline/Particles/Unlit"] = UrpSurface.Concat(new[] { ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture) }).ToArray(),
            ["Standard"] = new[]
            {
                ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_Cutoff", ShaderPropertyType.Range),
                ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range), ("_MetallicGlossMap", ShaderPropertyType.Texture),
                ("_BumpScale", ShaderPropertyType.Float), ("_BumpMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
                ("_EmissionMap", ShaderPropertyType.Texture), ("_Mode", ShaderPropertyType.Float), ("_SrcBlend", ShaderPropertyType.Float),
                ("_DstBlend", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float),
            },
            ["Sprites/Default"] = new[] { ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color) },
        };

        private (string, ShaderPropertyType)[] _properties = new (string, ShaderPropertyType)[0];

        /// <summary>Every shader name resolves to one shared placeholder shader of that name.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unlike Unity, where an unknown name gives null, any non-null name creates and caches
            // a shader here; only names listed in Declared get properties, so any other shader
            // declares none.
            if (!Known.TryGetValue(name, out Shader shader))
            {
                Known[name] = shader = new Shader { name = name };
                if (Declared.TryGetValue(name, out var props)) shader._properties = props;
            }
            return shader;
        }

        /// <summary>One id per property name, given in order of first use.</summary>
        public static int PropertyToID(string name)
        {
            // Ids count up from 1 in order of first use, so IdToName can map back only ids handed
            // out by this method.
            if (!Ids.TryGetValue(name, out int id)) { id = Names.Count + 1; Ids[name] = id; Names.Add(name); }
            return id;
        }
        internal static string IdToName(int id) => id > 0 && id <= Names.Count ? Names[id - 1] : null;

        internal bool Declares(string property) => _properties.Any(p => p.Item1 == property);
        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].Item1;
        public int GetPropertyNameId(int propertyIndex) => PropertyToID(_properties[propertyIndex].Item1);
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].Item2;
        /// <summary>Nothing is compiled for a GPU: every shader counts as supported.</summary>
        public bool isSupported => true;
    }

    public partial class Material : Object
    {
        private Dictionary<string, object> _values = new Dictionary<string, object>();
        private HashSet<string> _keywords = new HashSet<string>();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private int _renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        public Shader shader { get; set; }
        /// <summary>
        /// An unset queue always reads 2000, unlike Unity, which then gives the shader's own queue
        /// (3000 for a transparent shader, for example).
        /// </summary>
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : 2000; set => _renderQueue = value; }

        // Unity's main colour and texture are the URP names where the shader has them.
        private string MainColor => shader != null && shader.Declares("_BaseColor") ? "_BaseColor" : "_Color";
        private string MainTexture => shader != null && shader.Declares("_BaseMap") ? "_BaseMap" : "_MainTex";

        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTexture); set => SetTexture(MainTexture, value); }

        /// <summary>True when the shader declares the property or a value was set on this material.</summary>
        public bool HasProperty(string name) => (shader != null && shader.Declares(name)) || _values.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID) ?? "");

        private T Get<T>(string name, T fallback) => name != null && _values.TryGetValue(name, out object v) && v is T t ? t : fallback;
        private void Set(string name, object value) { if (name != null) _values[name] = value; }

        public void SetColor(string name, Color value) => Set(name, value);
        public void SetColor(int nameID, Color value) => Set(Shader.IdToName(nameID), value);
        // A colour property no one set reads white (as the usual shaders' defaults).
        public Color GetColor(string name) => Get(name, name != null && name.Contains("Emission") ? Color.black : Color.white);
        public void SetFloat(string name, float value) => Set(name, value);
        /// <summary>
        /// An unset float always reads 0, unlike Unity, which gives the shader's declared default
        /// (for example a cutoff's default value).
        /// </summary>
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => Set(name, (float)value);
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) { _tags[tag] = val; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            _values = new Dictionary<string, object>(mat._values);
            _keywords = new HashSet<string>(mat._keywords);
            _tags = new Dictionary<string, string>(mat._tags);
            _renderQueue = mat._renderQueue;
        }

        protected internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.CopyPropertiesFromMaterial(this);
            return copy;
        }
    }

    /// <summary>Per-renderer property overrides, kept by name.</summary>
    public sealed partial class MaterialPropertyBlock
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>();
        public void Clear() => Values.Clear();
        public void SetColor(string name, Color value) => Values[name] = value;
        public void SetColor(int nameID, Color value) => Values[Shader.IdToName(nameID) ?? nameID.ToString()] = value;
        internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { Values = new Dictionary<string, object>(Values) };
    }

    public enum MeshTopology { Triangles = 0, Lines = 3 }

    public partial struct BoneWeight
    {
        public float weight0, weight1;
        public int boneIndex0, boneIndex1;
    }

    /// <summary>Mesh data kept as set; normals and bounds are computed from the vertices.</summary>
    public partial class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private List<int[]> _indices = new List<int[]> { new int[0] };
        private List<MeshTopology> _topology = new List<MeshTopology> { MeshTopology.Triangles };

        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Arrays of any length are kept as given, unlike Unity, which rejects a per-vertex array
        /// whose length differs from vertexCount.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = (value ?? new Color32[0]).Select(c => (Color)c).ToArray(); }
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// Every mesh counts as readable here; in Unity a mesh imported without read/write access
        /// is not.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => _indices.Count;
            set
            {
                while (_indices.Count < value) { _indices.Add(new int[0]); _topology.Add(MeshTopology.Triangles); }
                if (value >= 0 && _indices.Count > value) { _indices.RemoveRange(value, _indices.Count - value); _topology.RemoveRange(value, _topology.Count - value); }
            }
        }
        public int[] triangles
        {
            get => _indices.Where((ix, i) => _topology[i] == MeshTopology.Triangles).SelectMany(ix => ix).ToArray();
            set { subMeshCount = 1; SetIndices(value, MeshTopology.Triangles, 0); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds) { SetIndices(tris, MeshTopology.Triangles, submesh, calculateBounds); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            // A submesh index past the end adds empty submeshes, and the indices are not checked
            // against vertexCount; Unity rejects both an out-of-range submesh and indices that
            // point past the vertices.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _indices[submesh] = (int[])(indices ?? new int[0]).Clone();
            _topology[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetIndices(int submesh) => (int[])_indices[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => _topology[submesh];

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            normals = new Vector3[0]; tangents = new Vector4[0]; uv = new Vector2[0]; uv2 = new Vector2[0]; colors = new Color[0];
            boneWeights = new BoneWeight[0];
            _indices = new List<int[]> { new int[0] };
            _topology = new List<MeshTopology> { MeshTopology.Triangles };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (Vector3 v in _vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            bounds = b;
        }

        /// <summary>Smooth normals: each vertex gets the sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            int[] tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        public void RecalculateTangents()
        {
            Vector3[] n = normals.Length == _vertices.Length ? normals : new Vector3[_vertices.Length];
            var t = new Vector4[_vertices.Length];
            for (int i = 0; i < t.Length; i++)
            {
                // Tangents are built from the normal alone, perpendicular to the up axis (or the
                // right axis when the normal is nearly vertical), unlike Unity, which derives them
                // from the UVs; the UVs play no part here.
                Vector3 axis = Mathf.Abs(n[i].y) < 0.99f ? Vector3.up : Vector3.right;
                Vector3 tangent = Vector3.Cross(axis, n[i]).normalized;
                t[i] = new Vector4(tangent.x, tangent.y, tangent.z, 1f);
            }
            tangents = t;
        }


        protected internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy._indices = _indices.Select(ix => (int[])ix.Clone()).ToList();
            copy._topology = new List<MeshTopology>(_topology);
            return copy;
        }
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 = 4 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int mipmapCount { get; protected set; } = 1;
    }

    /// <summary>A texture whose pixels are kept in memory (row 0 at the bottom, as in Unity).</summary>
    public partial class Texture2D : Texture
    {
        internal Color[] Pixels;
        private static Texture2D _white, _black, _gray, _red, _normal;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            Pixels = new Color[Math.Max(0, width * height)];
        }
        public TextureFormat format { get; private set; }

        private static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4) { name = name };
            for (int i = 0; i < t.Pixels.Length; i++) t.Pixels[i] = c;
            return t;
        }
        public static Texture2D whiteTexture => _white ?? (_white = Filled("UnityWhite", Color.white));

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return y * width + x;
        }
        protected internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.Pixels = (Color[])Pixels.Clone();
            return copy;
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => Pixels.Length == 0 ? default : Pixels[Index(x, y)];
        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Nothing is uploaded and the texture stays readable, unlike Unity, where passing true for
        /// makeNoLongerReadable frees the CPU copy and further pixel reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int width, int height)
        {
            this.width = width; this.height = height;
            Pixels = new Color[Math.Max(0, width * height)];
            return true;
        }

        /// <summary>Copies pixels from the active render texture (blank: nothing is drawn there).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, from != null ? from.Read((int)source.x + i, (int)source.y + j) : default);
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default }

    /// <summary>A render target: cameras draw nothing into it, so its pixels stay clear.</summary>
    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        private bool _created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool Create() { _created = true; return true; }
        internal Color Read(int x, int y) => Color.clear;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            RenderTexture free = Pool.FirstOrDefault(t => t != null && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format && t.antiAliasing == antiAliasing);
            if (free != null) { Pool.Remove(free); return free; }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer", antiAliasing = antiAliasing };
        }
        /// <summary>
        /// Released textures stay in the pool for good and are handed out again when size, depth,
        /// format and antiAliasing match (the readWrite argument is not compared), unlike Unity,
        /// which frees temporaries left unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !Pool.Contains(temp)) Pool.Add(temp); }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        /// <summary>The pivot is given in 0..1 of the rect, kept in pixels (as Unity's Sprite.pivot).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name,
            };
        }
    }

    public partial class Font : Object
    {
        public int fontSize { get; set; }
    }

    public partial class Renderer : Component
    {
        private Material[] _shared = new Material[0];
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { if (_shared.Length == 0) _shared = new[] { value }; else { _shared = (Material[])_shared.Clone(); _shared[0] = value; } }
        }
        internal override void OnCloned() { _shared = (Material[])_shared.Clone(); }
        public Material[] sharedMaterials { get => (Material[])_shared.Clone(); set => _shared = (Material[])(value ?? new Material[0]).Clone(); }

        /// <summary>As in Unity, reading the materials gives this renderer its own copies (once).</summary>
        private bool _instanced;
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; }
        }
        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; _instanced = true; }
        }
        private void Instance()
        {
            if (_instanced) return;
            _instanced = true;
            for (int i = 0; i < _shared.Length; i++)
                if (_shared[i] != null)
                {
                    var copy = (Material)_shared[i].CloneAsset();
                    copy.name = _shared[i].name + " (Instance)";
                    _shared[i] = copy;
                }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Values = _block != null ? new Dictionary<string, object>(_block.Values) : new Dictionary<string, object>();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { _block = properties?.Copy(); }

        /// <summary>The mesh (or shape) this renderer draws, in its own space; its world box is that box transformed.</summary>
        internal virtual Bounds LocalBounds
        {
            get
            {
                MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
            }
        }
        internal virtual bool WorldSpaceBounds => false;
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                return WorldSpaceBounds ? local : TransformBounds(transform, local);
            }
        }
        public Bounds localBounds => LocalBounds;

        internal static Bounds TransformBounds(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var world = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return world;
        }

        /// <summary>Seen when enabled, active and its box is in front of an enabled camera and inside its view.</summary>
        public bool isVisible
        {
            get
            {
                if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return false;
                Bounds b = bounds;
                foreach (Camera cam in Camera.allCameras)
                {
                    if (b.Contains(cam.transform.position)) return true;
                    // Only the eight corners and the centre of the box are tested, so a large box
                    // that spans the view with all nine points outside counts as unseen here,
                    // unlike Unity, which goes by what was actually culled; the camera's
                    // cullingMask is not consulted.
                    for (int i = 0; i < 9; i++)
                    {
                        Vector3 corner = i == 8 ? b.center : b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 v = cam.WorldToViewportPoint(corner);
                        if (v.z > cam.nearClipPlane && v.z < cam.farClipPlane && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f) return true;
                    }
                }
                return false;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }


    public partial class SkinnedMeshRenderer : Renderer
    {
        private Bounds? _localBounds;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public new Bounds localBounds { get => LocalBounds; set => _localBounds = value; }
        internal override Bounds LocalBounds => _localBounds ?? (sharedMesh != null ? sharedMesh.bounds : default);
        /// <summary>Nothing is skinned: the baked mesh is a copy of the shared mesh.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh == null || mesh == null) return;
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetIndices(sharedMesh.GetIndices(i), sharedMesh.GetTopology(i), i);
        }
    }


    public partial class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        /// <summary>
        /// Reading gives startWidth and setting rescales both widths, unlike Unity, where
        /// widthMultiplier is a separate factor applied to the width curve. For example, with
        /// widths 2 and 1, setting 4 gives widths 4 and 2, and reading then gives 4.
        /// </summary>
        public float widthMultiplier { get => startWidth; set { float k = startWidth != 0f ? value / startWidth : 0f; startWidth = value; endWidth = startWidth != 0f && k != 0f ? endWidth * k : value; } }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount
        {
            get => _positions.Length;
            set { Array.Resize(ref _positions, Math.Max(0, value)); }
        }
        internal override void OnCloned() { base.OnCloned(); _positions = (Vector3[])_positions.Clone(); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        internal override bool WorldSpaceBounds => useWorldSpace;
        internal override Bounds LocalBounds
        {
            get
            {
                if (_positions.Length == 0) return default;
                var b = new Bounds(_positions[0], Vector3.zero);
                foreach (Vector3 p in _positions) b.Encapsulate(p);
                b.Expand(Math.Max(startWidth, endWidth));
                return b;
            }
        }
    }


    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }


    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    /// <summary>
    /// Draws nothing. Its projections are real: it looks down its transform's forward axis, with a vertical
    /// field of view (or orthographic size) over the whole screen (Screen.width x Screen.height), or over
    /// its target texture when it has one.
    /// </summary>
    public partial class Camera : Behaviour
    {

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        private float? _aspect;
        public float aspect { get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => _aspect = value; }
        public int pixelWidth => (int)(FullWidth * rect.width);
        public int pixelHeight => (int)(FullHeight * rect.height);
        public Rect pixelRect => new Rect(rect.x * FullWidth, rect.y * FullHeight, pixelWidth, pixelHeight);
        private int FullWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int FullHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => FindObjectsOfType<Camera>();

        /// <summary>Nothing is drawn: rendering leaves the target as it was.</summary>
        public void Render() { }

        // Camera space: x right, y up, z the distance in front of the camera.
        private Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 FromCamera(Vector3 local) => transform.position + transform.rotation * local;
        private float HalfHeightAt(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 c = ToCamera(position);
            float halfH = orthographic ? orthographicSize : Math.Abs(c.z) * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (halfH == 0f) return new Vector3(0.5f, 0.5f, c.z);
            // Behind the camera the perspective divide flips the point, as in Unity.
            float sign = !orthographic && c.z < 0f ? -1f : 1f;
            return new Vector3(0.5f + sign * c.x / (2f * halfH * aspect), 0.5f + sign * c.y / (2f * halfH), c.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfH = HalfHeightAt(position.z);
            return FromCamera(new Vector3((position.x - 0.5f) * 2f * halfH * aspect, (position.y - 0.5f) * 2f * halfH, position.z));
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.width != 0f ? (position.x - p.x) / p.width : 0f, p.height != 0f ? (position.y - p.y) / p.height : 0f, position.z);
        }
        public Ray ViewportPointToRay(Vector3 position)
        {
            if (orthographic)
            {
                Vector3 start = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
                return new Ray(start, transform.forward);
            }
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            return new Ray(near, near - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));


    }

    public partial struct LOD
    {
        public Renderer[] renderers;
    }

    /// <summary>Keeps its levels; no level is chosen since nothing is drawn.</summary>
    public partial class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        internal override void OnCloned() { _lods = (LOD[])_lods.Clone(); }
    }

    public enum FogMode { Linear = 1, ExponentialSquared = 3 }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Material skybox { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { Transparent = 3000 }
    public enum ShaderPropertyType { Color = 0, Float = 2, Range = 3, Texture = 4 }

    /// <summary>A post-processing volume: holds its profile and draws nothing.</summary>
    public partial class Volume : MonoBehaviour
    {
        private VolumeProfile _profile;
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
        /// <summary>As in Unity, reading the profile gives this volume its own copy of the shared one.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (_profile == null)
                {
                    _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                    // The new profile holds the same component objects as the shared profile,
                    // unlike Unity, which instantiates a copy of each one; a parameter changed
                    // through profile here also changes sharedProfile.
                    if (sharedProfile != null) foreach (VolumeComponent c in sharedProfile.components) _profile.components.Add(c);
                }
                return _profile;
            }
            set => _profile = value;
        }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty { get; set; }
        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var component = (VolumeComponent)CreateInstance(type);
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            isDirty = true;
            return component;
        }
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
        public bool Has(Type type) => components.Any(c => c.GetType() == type);
    }

    public partial class VolumeComponent : ScriptableObject
    {
        /// <summary>The component's parameter fields, found by reflection (Unity does the same).</summary>
        public IEnumerable<VolumeParameter> parameters => GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType)).Select(f => (VolumeParameter)f.GetValue(this)).Where(p => p != null);
        public virtual void SetAllOverridesTo(bool state) { foreach (VolumeParameter p in parameters) p.overrideState = state; }
    }

    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public virtual T value { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public partial class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public partial class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public partial class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => base.value; set => base.value = Mathf.Max(value, min); }
    }
    public partial class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }
    public partial class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true;
        /// <summary>
        /// The showEyeDropper argument is ignored here; Unity keeps it as a field on the parameter.
        /// </summary>
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { this.hdr = hdr; this.showAlpha = showAlpha; }
    }
    public partial class Vector2Parameter : VolumeParameter<Vector2> { public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { } }
    public partial class Vector4Parameter : VolumeParameter<Vector4> { public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { } }
}

namespace UnityEngine.Rendering.Universal
{
    // URP's post-processing overrides, with their parameters' defaults.
    public sealed partial class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    public sealed partial class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black, false, false, true);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }

    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gamma = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }
}
