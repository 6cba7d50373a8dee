using System;
using UnityEngine;

namespace LycansMods.Shared;

/// <summary>
/// Géométrie commune des modèles d'objets du pack : un objet visuel est construit à
/// partir de formes Unity gratuites, sans prefab ni asset externe.
///
/// Un modèle est construit désactivé : celui qui l'utilise le place et l'active.
/// </summary>
public static class ItemVisuals
{
    /// <summary>Une forme du modèle, en coordonnées locales du modèle.</summary>
    public sealed class Part
    {
        public PrimitiveType Shape;
        public Vector3 Position;
        public Vector3 Scale;
        public Vector3 Euler;
        public Color Color;
        public Color Glow;

        public Part(PrimitiveType shape, Vector3 position, Vector3 scale, Color color,
            Vector3 euler = default, Color glow = default)
        {
            Shape = shape;
            Position = position;
            Scale = scale;
            Color = color;
            Euler = euler;
            Glow = glow;
        }
    }

    /// <summary>
    /// Construit un modèle désactivé à partir de ses formes. Les couleurs vont dans
    /// les formes : chaque objet a sa propre recette de couleurs.
    /// </summary>
    public static GameObject Build(string name, params Part[] parts)
    {
        // Built inactive and kept across scene loads; the caller positions and activates it.
        GameObject model = new GameObject(name);
        model.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(model);

        foreach (Part part in parts)
        {
            AddPart(model.transform, part);
        }

        return model;
    }

    /// <summary>Ajoute une forme à un objet déjà construit (pour une animation).</summary>
    public static GameObject AddPart(Transform parent, Part part)
    {
        GameObject child = GameObject.CreatePrimitive(part.Shape);
        // Primitives come with a collider; removing it keeps the model out of physics and aiming
        // unless MakeTargetable adds a trigger.
        UnityEngine.Object.Destroy(child.GetComponent<Collider>());
        child.transform.SetParent(parent, false);
        child.transform.localPosition = part.Position;
        child.transform.localScale = part.Scale;
        child.transform.localRotation = Quaternion.Euler(part.Euler);

        Material material = Material(part.Color);
        // Glow alpha is used as the emission strength, never below 1; for example alpha 2 doubles
        // the glow colour and alpha 0 turns emission off.
        if (part.Glow.a > 0f && material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", new Color(part.Glow.r, part.Glow.g, part.Glow.b)
                * Mathf.Max(1f, part.Glow.a));
        }

        child.GetComponent<Renderer>().material = material;
        return child;
    }

    /// <summary>Matériau simple et opaque, qui tient sur tous les rendus du jeu.</summary>
    public static Material Material(Color color)
    {
        // Tries the URP shaders first and falls back to Standard, so the colour is written to both
        // _BaseColor and _Color.
        Material material = new Material(
            Shader.Find("Universal Render Pipeline/Lit")
            ?? Shader.Find("Universal Render Pipeline/Simple Lit")
            ?? Shader.Find("Standard"));
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        return material;
    }

    /// <summary>Icône carrée construite par échantillon : (u, v) de 0 à 1.</summary>
    public static Sprite Icon(Func<float, float, Color> paint)
    {
        const int size = 64;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };

        Color[] pixels = new Color[size * size];
        for (int v = 0; v < size; v++)
        {
            for (int u = 0; u < size; u++)
            {
                // Sample at pixel centres: with 64 pixels, u runs from 0.5/64 to 63.5/64 and never
                // reaches 0 or 1.
                pixels[v * size + u] = paint((u + 0.5f) / size, (v + 0.5f) / size);
            }
        }

        texture.SetPixels(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
    }

    /// <summary>
    /// Icône dessinée depuis le modèle 3D réel : le modèle est photographié en biais
    /// (cadrage orthographique, lumière douce), fond transparent.
    /// </summary>
    public static Sprite ModelIcon(Func<GameObject> build, int size = 128,
        float yaw = 35f, float pitch = 22f)
    {
        GameObject model = null;
        GameObject pivot = null;
        GameObject fill = null;
        RenderTexture target = null;
        try
        {
            model = build();
            if (model == null) return null;

            // Une couche réservée : le modèle n'est vu que par la caméra.
            model.SetActive(true);
            // Moved far below the scene and placed on layer 31, which only this camera and light
            // render, so nothing else appears in the shot.
            model.transform.position = new Vector3(0f, -4000f, 0f);
            model.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            // Without any renderer there are no bounds to frame, so no icon is produced.
            if (renderers.Length == 0) return null;

            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = 31;
            }

            Bounds bounds = renderers[0].bounds;
            foreach (Renderer r in renderers)
            {
                bounds.Encapsulate(r.bounds);
            }

            pivot = new GameObject("LycansIconCamera");
            Camera camera = pivot.AddComponent<Camera>();
            // Kept disabled so it only draws on the explicit Render call below.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.cullingMask = 1 << 31;
            camera.orthographic = true;
            camera.allowHDR = false;
            camera.allowMSAA = true;

            Quaternion view = Quaternion.Euler(pitch, 0f, 0f);
            float radius = bounds.extents.magnitude;
            // The bounding sphere radius with a 5% margin fits the model from any yaw or pitch.
            camera.orthographicSize = radius * 1.05f;
            camera.nearClipPlane = 0.01f;
            camera.farClipPlane = radius * 6f + 1f;
            pivot.transform.rotation = view;
            // Moves back along the view by 3 radii plus 0.5, inside the far plane of 6 radii plus
            // 1; for radius 0.5, the distance is 2 and the far plane is 4.
            pivot.transform.position = bounds.center - view * Vector3.forward * (radius * 3f + 0.5f);

            fill = new GameObject("LycansIconLight");
            Light sun = fill.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.3f;
            sun.cullingMask = 1 << 31;
            fill.transform.rotation = Quaternion.Euler(40f, -35f, 0f);

            target = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Default, 4);
            camera.targetTexture = target;
            camera.Render();

            // ReadPixels reads the active render texture, so the previous target is restored
            // afterwards.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            texture.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
            texture.Apply();
            RenderTexture.active = previous;
            camera.targetTexture = null;

            return Sprite.Create(texture, new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f), size);
        }
        catch (Exception exception)
        {
            Log.Warning("[ItemVisuals] Icône du modèle impossible : " + exception.Message);
            return null;
        }
        finally
        {
            // Runs on every path, including early returns and exceptions, so the temporary texture
            // and scene objects never leak.
            if (target != null) RenderTexture.ReleaseTemporary(target);
            if (model != null) UnityEngine.Object.Destroy(model);
            if (pivot != null) UnityEngine.Object.Destroy(pivot);
            if (fill != null) UnityEngine.Object.Destroy(fill);
        }
    }

    /// <summary>
    /// Rend un objet visuel atteignable par le pack (visée et contextuel) : un
    /// déclencheur sphérique plus une couche qu'il interroge.
    /// </summary>
    public static void MakeTargetable(GameObject go, float radius)
    {
        SphereCollider trigger = go.AddComponent<SphereCollider>();
        trigger.isTrigger = true;
        trigger.radius = radius;
        // The sphere is lifted by 0.6 of its radius so it wraps the upright model instead of
        // sinking into the ground.
        trigger.center = Vector3.up * radius * 0.6f;

        int layer = LayerMask.NameToLayer("Interactable");
        // If the layer does not exist, only the trigger is added.
        if (layer >= 0)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
        }
    }

    /// <summary>Distance d'un point à un segment du plan du sol.</summary>
    public static float Segment(float x, float y, Vector2 a, Vector2 b)
    {
        Vector2 p = new Vector2(x, y);
        Vector2 ab = b - a;
        // u is clamped to the segment; if a equals b the division is by zero, so the points must
        // differ.
        float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
        return Vector2.Distance(p, a + ab * u);
    }
}
