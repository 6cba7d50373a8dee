/*
 * Loads meshes and lit materials from resources embedded in this assembly and caches each by name
 * in two static dictionaries, so repeated calls return the same instance. Mesh parses a binary
 * layout with an LBAT header, and Material builds its textures through the private Texture helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace LycansMod.BatsMod
{
    internal static class Models
    {
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        private static Stream Resource(string file)
        {
            // Returns null when no resource has that name; Mesh then fails in the BinaryReader
            // constructor and lands in its catch, while Texture checks for null itself.
            return typeof(Models).Assembly.GetManifestResourceStream("LycansModel." + file);
        }

        /// <summary>Gabarit fixe lu depuis la ressource (format LBAT).</summary>
        public static Mesh Mesh(string name)
        {
            Mesh cached;
            // Failed loads are cached too, because the store after the catch keeps null, so a
            // later call returns null at once without reading again.
            if (Meshes.TryGetValue(name, out cached)) return cached;
            Mesh mesh = null;
            try
            {
                using (Stream stream = Resource(name + ".bin"))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // After the four header characters come the vertex count, the index count, all
                    // positions (3 floats each), all normals, all UVs (2 floats each) and last the
                    // int32 indices, so the blocks must be read in this order.
                    string magic = new string(reader.ReadChars(4));
                    if (magic != "LBAT") throw new InvalidDataException("format inconnu");
                    int count = reader.ReadInt32();
                    int indices = reader.ReadInt32();
                    Vector3[] vertices = new Vector3[count];
                    Vector3[] normals = new Vector3[count];
                    Vector2[] uv = new Vector2[count];
                    for (int i = 0; i < count; i++)
                        vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for (int i = 0; i < count; i++)
                        normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for (int i = 0; i < count; i++)
                        uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    int[] triangles = new int[indices];
                    for (int i = 0; i < indices; i++) triangles[i] = reader.ReadInt32();

                    mesh = new Mesh { name = name };
                    // 16-bit indices reach only 65535, so above 65000 vertices the mesh uses
                    // 32-bit: 70000 vertices give UInt32 and 1200 give UInt16. It is set before
                    // the triangles so that large indices are accepted.
                    mesh.indexFormat = count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.uv = uv;
                    mesh.triangles = triangles;
                    mesh.RecalculateBounds();
                    // Tangents come from the normals and UVs set above, and the normal map applied
                    // in Material needs them.
                    mesh.RecalculateTangents();
                }
                Log.Info("[Bats] Modèle « " + name + " » : " + mesh.vertexCount + " sommets, "
                           + (mesh.triangles.Length / 3) + " triangles.");
            }
            catch (Exception ex)
            {
                Log.Error("[Bats] Modèle « " + name + " » illisible : " + ex.Message);
            }
            Meshes[name] = mesh;
            return mesh;
        }

        /// <summary>Matériau URP d'un fichier de la ressource, texturé.</summary>
        public static Material Material(string name, float smoothness = 0.3f)
        {
            Material cached;
            // The key is the name alone, so the first call's smoothness sticks: Material(name,
            // 0.8f) after Material(name) returns the 0.3 material.
            if (Materials.TryGetValue(name, out cached)) return cached;
            Material material = new Material(Shader.Find("Universal Render Pipeline/Lit")
                                             ?? Shader.Find("Standard")) { name = name };
            Texture2D albedo = Texture(name + "_albedo.png", false);
            if (albedo != null)
            {
                // Both names are set so the albedo shows under URP Lit (_BaseMap) and under the
                // Standard fallback (_MainTex).
                material.SetTexture("_BaseMap", albedo);
                material.SetTexture("_MainTex", albedo);
            }
            Texture2D normal = Texture(name + "_normal.png", true);
            if (normal != null)
            {
                material.SetTexture("_BumpMap", normal);
                material.EnableKeyword("_NORMALMAP");
            }
            material.SetFloat("_Smoothness", smoothness);
            material.SetFloat("_Metallic", 0.0f);
            // Zero is CullMode.Off, so both faces of each triangle render.
            material.SetFloat("_Cull", 0.0f);
            Materials[name] = material;
            return material;
        }

        private static Texture2D Texture(string file, bool linear)
        {
            try
            {
                using (Stream stream = Resource(file))
                {
                    if (stream == null) return null;
                    byte[] data = new byte[(int)stream.Length];
                    stream.Read(data, 0, data.Length);
                    // LoadImage replaces the 2x2 placeholder size, and linear is true for normal
                    // maps so their values are not read as sRGB colour.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = file };
                    texture.wrapMode = TextureWrapMode.Repeat;
                    texture.LoadImage(data);
                    return texture;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[Bats] Texture « " + file + " » illisible : " + ex.Message);
                return null;
            }
        }
    }
}
