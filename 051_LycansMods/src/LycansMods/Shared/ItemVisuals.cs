/*
 * Builds item looks and icons from Unity primitives. Build turns a list of Parts into a hidden,
 * scene-persistent template, adding each shape through AddPart, which tints it with a Material and
 * can add emission. Icons come from either painting a 64×64 texture pixel by pixel, or from
 * ModelIcon, which briefly instantiates a model, renders it with an isolated orthographic camera
 * and light on layer 31, reads back the pixels, and then tears everything down. Segment supplies
 * the distance helper used by painted icons, and MakeTargetable adds a trigger sphere for
 * interaction.
 */
using System;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Apparence GÉNÉRIQUE des items modulaires : un objet modèle désactivé, fait de
    /// formes primitives, cloné par CustomItems pour chaque copie.
    /// </summary>
    public static class ItemVisuals
    {
        /// <summary>Une forme du modèle : primitive Unity + géométrie + couleur (+ émission optionnelle).</summary>
        public sealed class Part
        {
            public PrimitiveType Shape;
            public Vector3 Position, Scale;
            public Color Color;
            public Vector3 Euler;
            /// <summary>Couleur d'émission (alpha = intensité ; alpha 0 → pas d'émission).</summary>
            public Color Glow;

            public Part(PrimitiveType shape, Vector3 position, Vector3 scale, Color color,
                        Vector3 euler = default, Color glow = default)
            {
                Shape = shape; Position = position; Scale = scale; Color = color;
                Euler = euler; Glow = glow;
            }
        }

        /// <summary>Monte un objet-modèle désactivé et persistant à partir des parts.</summary>
        public static GameObject Build(string name, params Part[] parts)
        {
            var root = new GameObject(name);
            // Deactivated so the template neither renders nor runs, and kept across scene loads so
            // clones can be made later.
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            foreach (var p in parts) AddPart(root.transform, p);
            return root;
        }

        /// <summary>Ajoute une forme (primitive sans collider + matériau + émission éventuelle) à un parent.</summary>
        public static GameObject AddPart(Transform parent, Part part)
        {
            var go = GameObject.CreatePrimitive(part.Shape);
            // Each part must have no collider so it cannot block players or rays. Destroy takes
            // effect at the end of the frame.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            // worldPositionStays is false, so Position, Scale and Euler are interpreted relative
            // to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = part.Position;
            go.transform.localScale = part.Scale;
            go.transform.localRotation = Quaternion.Euler(part.Euler);
            var mat = Material(part.Color);
            // Emission is skipped when the chosen shader has no _EmissionColor.
            if (part.Glow.a > 0f && mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor",
                    new Color(part.Glow.r, part.Glow.g, part.Glow.b) * Mathf.Max(1f, part.Glow.a));
            }
            go.GetComponent<Renderer>().material = mat;
            return go;
        }

        /// <summary>Matériau Lit URP teinté (repli Simple Lit puis Standard).</summary>
        public static Material Material(Color color)
        {
            // Tries URP Lit first, then URP Simple Lit, then the built-in Standard shader.
            var mat = new Material(
                Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Universal Render Pipeline/Simple Lit")
                ?? Shader.Find("Standard"));
            // Both colour properties are checked because URP shaders use _BaseColor while Standard
            // uses _Color.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            return mat;
        }

        /// <summary>Icône peinte : pixel art 64×64 (RGBA32, filtre nearest),
        /// paint(x, y) en coordonnées normalisées texture (0 = bas, 1 = haut).</summary>
        public static Sprite Icon(Func<float, float, Color> paint)
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    pixels[y * 64 + x] = paint((x + 0.5f) / 64f, (y + 0.5f) / 64f);
            tex.SetPixels(pixels);
            tex.Apply();
            // 64 pixels per unit makes the sprite 1 unit wide.
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
        }

        /// <summary>Icône = PORTRAIT du modèle 3D : on construit un exemplaire, on le range loin
        /// sous la scène, on le photographie avec une caméra dédiée (couche 31, fond transparent),
        /// puis on le DÉTRUIT. Retourne null en cas d'échec : l'appelant garde une icône peinte.</summary>
        public static Sprite ModelIcon(Func<GameObject> build, int size = 128,
                                       float yaw = 35f, float pitch = 22f)
        {
            GameObject built = null, camGo = null, lightGo = null;
            RenderTexture rt = null;
            try
            {
                built = build();
                if (built == null) return null;
                built.SetActive(true);
                // Moved far below the scene and rotated by the yaw, so the portrait shows a
                // three-quarter view.
                built.transform.position = new Vector3(0f, -4000f, 0f);
                built.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                var renderers = built.GetComponentsInChildren<Renderer>(true);
                if (renderers.Length == 0) return null;
                foreach (var t in built.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = 31;
                // Combined bounds of all renderers; their radius drives the framing.
                var bounds = renderers[0].bounds;
                foreach (var r in renderers) bounds.Encapsulate(r.bounds);
                camGo = new GameObject("LycansIconCamera");
                var cam = camGo.AddComponent<Camera>();
                // Disabled so the camera draws only on the explicit Render call below.
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // int.MinValue has only bit 31 set, so the mask selects layer 31 alone.
                cam.cullingMask = int.MinValue; // la couche 31
                cam.orthographic = true;
                cam.allowHDR = false;
                cam.allowMSAA = true;
                var rot = Quaternion.Euler(pitch, 0f, 0f);
                float radius = bounds.extents.magnitude;
                // The 5% margin keeps the model inside the frame. For a radius of 0.5: size 0.525,
                // camera distance 2.0, far plane 4.0, so the object lies well within the clip
                // range.
                cam.orthographicSize = radius * 1.05f;
                cam.nearClipPlane = 0.01f;
                cam.farClipPlane = radius * 6f + 1f;
                camGo.transform.rotation = rot;
                // Backs the camera off the bounds centre along its pitched view direction, so it
                // looks down at the model.
                camGo.transform.position = bounds.center - rot * Vector3.forward * (radius * 3f + 0.5f);
                lightGo = new GameObject("LycansIconLight");
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.3f;
                light.cullingMask = int.MinValue;
                lightGo.transform.rotation = Quaternion.Euler(40f, -35f, 0f);
                rt = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32,
                                                RenderTextureReadWrite.Default, 4);
                cam.targetTexture = rt;
                cam.Render();
                var prev = RenderTexture.active;
                // ReadPixels copies from the active render texture. The previous active texture is
                // restored right after.
                RenderTexture.active = rt;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                cam.targetTexture = null;
                var sprite = Sprite.Create(tex, new Rect(0, 0, size, size),
                                           new Vector2(0.5f, 0.5f), size);
                return sprite;
            }
            catch (Exception e)
            {
                Log.Warning("[ItemVisuals] " + "Icône du modèle impossible : " + e.Message);
                return null;
            }
            finally
            {
                // The finally block runs on every exit, including the early null returns, so no
                // temporary texture, model, camera or light is left behind.
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (built != null) UnityEngine.Object.Destroy(built);
                if (camGo != null) UnityEngine.Object.Destroy(camGo);
                if (lightGo != null) UnityEngine.Object.Destroy(lightGo);
            }
        }

        /// <summary>Rend un objet ciblable : collider trigger sphérique sur le layer Interactable
        /// (appliqué à toute la hiérarchie si ce layer existe).</summary>
        public static void MakeTargetable(GameObject go, float radius)
        {
            var col = go.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = radius;
            // The sphere is raised by 0.6 × radius above the object's origin.
            col.center = Vector3.up * radius * 0.6f;
            // NameToLayer returns -1 when the layer does not exist; the collider is still added
            // but the layers are left unchanged.
            int targetable = LayerMask.NameToLayer("Interactable");
            if (targetable >= 0)
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = targetable;
        }


        /// <summary>Distance d'un point à un segment (coordonnées texture, 0 = bas, 1 = haut).</summary>
        public static float Segment(float x, float y, Vector2 a, Vector2 b)
        {
            var p = new Vector2(x, y);
            Vector2 ab = b - a;
            // h is the projection of p onto ab, clamped to [0, 1] so points beyond an end measure
            // to that endpoint. Example: a = (0, 0), b = (1, 0), p = (2, 1) gives h = 1, closest
            // point (1, 0), distance 1.41.
            float h = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * h);
        }
    }
}
