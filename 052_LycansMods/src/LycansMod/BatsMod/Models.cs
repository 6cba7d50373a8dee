/*
 * Builds Unity meshes and materials for the bats from resources embedded in this assembly under
 * the "LycansModel." prefix. Mesh parses a custom binary format; Material builds a lit material
 * and pulls its albedo and normal PNGs through Texture. Both keep each result in a static
 * dictionary keyed by name, so an asset is built once per process.
 */
using System.Collections.Generic;
using System.IO;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.BatsMod;

/// <summary>
/// Loads the bat assets: binary meshes and PNG textures, both embedded as
/// manifest resources, cached by name.
/// </summary>
internal static class Models
{
    /// <summary>
    /// Once an entry is stored, every later call with that name returns it, including the null left
    /// by a failed mesh load.
    /// </summary>
    private static readonly Dictionary<string, Mesh> Meshes = new();
    private static readonly Dictionary<string, Material> Materials = new();

    /// <summary>
    /// A mesh named "bat" resolves to "LycansModel.bat.bin"; the result is null when no such
    /// resource exists.
    /// </summary>
    private static Stream? Resource(string file)
        => typeof(Models).Assembly.GetManifestResourceStream("LycansModel." + file);

    public static Mesh? Mesh(string name)
    {
        if (Meshes.TryGetValue(name, out var cached)) return cached;
        Mesh? mesh = null;
        try
        {
            // If the resource is missing, the stream is null here, the reader constructor throws,
            // and the catch logs the failure.
            using var stream = Resource(name + ".bin")!;
            using var reader = new BinaryReader(stream);
            // The file layout is a four-char tag, the vertex count and the index count, then all
            // positions, all normals, all UVs and finally the indices.
            var format = new string(reader.ReadChars(4));
            if (format != "LBAT") throw new InvalidDataException("format inconnu");
            var vertexCount = reader.ReadInt32();
            // This counts indices, three per triangle, which is why the log divides the triangle
            // array length by 3.
            var triangleCount = reader.ReadInt32();
            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uv = new Vector2[vertexCount];
            for (var i = 0; i < vertexCount; i++)
                vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (var i = 0; i < vertexCount; i++)
                normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (var i = 0; i < vertexCount; i++)
                uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            var triangles = new int[triangleCount];
            for (var i = 0; i < triangleCount; i++) triangles[i] = reader.ReadInt32();
            // The initializer assigns indexFormat before triangles. Above 65000 vertices it
            // switches to 32-bit indices: 70000 vertices gives UInt32, since 16-bit indices cannot
            // address past 65535.
            mesh = new Mesh
            {
                name = name,
                indexFormat = vertexCount > 65000
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = vertices,
                normals = normals,
                uv = uv,
                triangles = triangles,
            };
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            Log.Info($"[Bats] Modèle « {name} » : {mesh.vertexCount} sommets, {mesh.triangles.Length / 3} triangles.");
        }
        catch (System.Exception e)
        {
            Log.Error($"[Bats] Modèle « {name} » illisible : {e.Message}");
        }
        // The mesh is stored even when loading failed, so a broken asset is logged once and later
        // calls return null without rereading it.
        Meshes[name] = mesh!;
        return mesh;
    }

    public static Material Material(string name, float smoothness = 0.3f)
    {
        // The cache key is the name alone, so a later smoothness argument has no effect on a name
        // already built.
        if (Materials.TryGetValue(name, out var cached)) return cached;
        var material = new Material(
            Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"))
        { name = name };
        var albedo = Texture(name + "_albedo.png", false);
        if (albedo != null)
        {
            // _BaseMap is the URP property and _MainTex the Standard one; setting both fits
            // whichever shader was found.
            material.SetTexture("_BaseMap", albedo);
            material.SetTexture("_MainTex", albedo);
        }
        // The normal map loads as linear so its values are not gamma-converted, and the keyword
        // enables normal mapping in the shader.
        var normal = Texture(name + "_normal.png", true);
        if (normal != null)
        {
            material.SetTexture("_BumpMap", normal);
            material.EnableKeyword("_NORMALMAP");
        }
        material.SetFloat("_Smoothness", smoothness);
        material.SetFloat("_Metallic", 0f);
        // Show the wings from both sides.
        material.SetFloat("_Cull", 0f);
        Materials[name] = material;
        return material;
    }

    private static Texture2D? Texture(string file, bool linear)
    {
        try
        {
            using var stream = Resource(file);
            if (stream == null) return null;
            var data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            // The 2×2 size is only a starting size, because LoadImage resizes the texture to the
            // PNG's own dimensions.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
            {
                name = file,
                wrapMode = TextureWrapMode.Clamp,
            };
            ImageConversion.LoadImage(texture, data);
            return texture;
        }
        catch (System.Exception e)
        {
            // Returning null lets Material leave that map unset instead of failing.
            Log.Warning($"[Bats] Texture « {file} » illisible : {e.Message}");
            return null;
        }
    }
}
