/*
 * Loads meshes and materials from resources embedded in the assembly, and caches each one by name
 * so that repeated calls return the same Unity object. Mesh parses a binary stream into vertex
 * arrays and indices. Material builds a lit material on URP, or on Standard if URP is absent, and
 * pulls optional albedo and normal PNGs through Texture. Both go through Resource, which prefixes
 * the resource name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LycansMod.BatsMod
{
    // Chargement des modèles et matériaux embarqués : meshes au format binaire LBAT (positions /
    // normales / UV + triangles) ; matériaux URP partagés, construits sur le shader déjà chargé,
    // les textures PNG importées telles quelles (pas de conversion de normales).
    internal static class Models
    {
        /// <summary>
        /// Returns null when no resource has the prefixed name. Mesh then fails inside its try
        /// block, while Texture checks for null explicitly.
        /// </summary>
        private static System.IO.Stream Resource(string file) { return typeof(Models).Assembly.GetManifestResourceStream("LycansModel." + file); }

        ////////////////////////////////////
        //////      MESHES BIN         /////
        ////////////////////////////////////
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();

        public static Mesh Mesh(string name)
        {
            Mesh existing;
            if (Meshes.TryGetValue(name, out existing)) return existing;
            Mesh mesh = null;
            try
            {
                using (System.IO.Stream s = Resource(name + ".bin"))
                using (BinaryReader r = new BinaryReader(s))
                {
                    // Stream layout: the 4-character tag, the vertex count, the index count, then
                    // all positions, all normals and all UVs as floats, then the indices as int32.
                    if (new string(r.ReadChars(4)) != "LBAT") throw new System.IO.InvalidDataException("format inconnu");
                    int verts = r.ReadInt32();
                    // This counts indices, not triangles, which is why the log divides the index
                    // array length by 3.
                    int tris = r.ReadInt32();
                    Vector3[] v = new Vector3[verts];
                    for (int i = 0; i < verts; i++) v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Vector3[] n = new Vector3[verts];
                    for (int i = 0; i < verts; i++) n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Vector2[] uv = new Vector2[verts];
                    for (int i = 0; i < verts; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    int[] t = new int[tris];
                    for (int i = 0; i < tris; i++) t[i] = r.ReadInt32();
                    // The index format is set in the initializer, before the triangles are
                    // assigned. Above 65000 vertices (say 70000), 16-bit indices could not reach
                    // the upper vertices, so UInt32 is used.
                    mesh = new Mesh { name = name, indexFormat = verts > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                    mesh.vertices = v;
                    mesh.normals = n;
                    mesh.uv = uv;
                    mesh.triangles = t;
                    mesh.RecalculateBounds();
                    // Tangents are derived from the normals and UVs already assigned, and
                    // normal-mapped materials need them.
                    mesh.RecalculateTangents();
                    LycansMods.Shared.Log.Info("[Bats] Modèle « " + name + " » : " + mesh.vertexCount + " sommets, " + (mesh.triangles.Length / 3) + " triangles.");
                }
            }
            catch (Exception e)
            {
                LycansMods.Shared.Log.Error("[Bats] Modèle « " + name + " » illisible : " + e.Message);
            }
            // A null mesh from a failed load is cached as well, so a broken resource is logged
            // once and never retried.
            Meshes[name] = mesh;
            return mesh;
        }

        ////////////////////////////////////
        //////      MATÉRIAUX          /////
        ////////////////////////////////////
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        public static Material Material(string name, float smoothness = 0.3f)
        {
            Material existing;
            // The cache key is the name alone. A later call with another smoothness, such as
            // Material("x", 0.8f) after Material("x"), returns the first material with smoothness
            // 0.3.
            if (Materials.TryGetValue(name, out existing)) return existing;
            Material mat = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { name = name };
            Texture2D albedo = Texture(name + "_albedo.png", false);
            if (albedo != null)
            {
                mat.SetTexture("_BaseMap", albedo);
                // Both property names are set so that the texture shows under URP (_BaseMap) or
                // under the Standard fallback (_MainTex).
                mat.SetTexture("_MainTex", albedo);
            }
            // The normal map loads as linear data so that it is not gamma-corrected like the
            // albedo.
            Texture2D normal = Texture(name + "_normal.png", true);
            if (normal != null)
            {
                mat.SetTexture("_BumpMap", normal);
                mat.EnableKeyword("_NORMALMAP");
            }
            mat.SetFloat("_Smoothness", smoothness);
            mat.SetFloat("_Metallic", 0f);
            mat.SetFloat("_Cull", 0f); // double-face
            Materials[name] = mat;
            return mat;
        }

        private static Texture2D Texture(string file, bool linear)
        {
            try
            {
                using (System.IO.Stream s = Resource(file))
                {
                    // A missing PNG is treated as optional and returns null without a warning.
                    if (s == null) return null;
                    byte[] data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                    Texture2D t = new Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, true, linear) { name = file, wrapMode = UnityEngine.TextureWrapMode.Clamp };
                    // LoadImage replaces the 2x2 placeholder with the decoded image at its own
                    // size.
                    ImageConversion.LoadImage(t, data);
                    return t;
                }
            }
            catch (Exception e)
            {
                LycansMods.Shared.Log.Warning("[Bats] Texture « " + file + " » illisible : " + e.Message);
                return null;
            }
        }
    }
}
