/*
 * Draws a see-through preview of a barricade from six collider-free cubes under one root that
 * survives scene loads and shares a single transparent material. The constructor builds it hidden;
 * Show activates the root, places it on a spot and lays out two posts, a top bar and three tilted
 * boards sized to the opening, and Hide or Destroy end the preview.
 */
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Barricade
{
    /// <summary>Translucent preview of a barricade on a spot: frame and three boards.
    /// Local only, never synchronized.</summary>
    internal sealed class Gizmo
    {
        private readonly GameObject _root;
        private readonly Material _material;
        /// <summary>
        /// Slots 0 to 2 hold the frame and 3 to 5 the boards, as laid out in Show.
        /// </summary>
        private readonly Transform[] _parts = new Transform[6];

        public Gizmo(string name, Color color)
        {
            _root = new GameObject(name);
            Object.DontDestroyOnLoad(_root);
            _material = TransparentMaterial();
            for (int i = 0; i < _parts.Length; i++)
            {
                var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Colliders are removed so the preview never blocks movement or hits.
                Object.Destroy(part.GetComponent<Collider>());
                part.transform.SetParent(_root.transform, false);
                var renderer = part.GetComponent<Renderer>();
                // All parts share one material, so SetColor recolours the whole preview at once.
                renderer.sharedMaterial = _material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _parts[i] = part.transform;
            }
            SetColor(color);
            _root.SetActive(false);
        }

        public void SetColor(Color color)
        {
            // Both colour properties are tried so that the tint works with the URP Unlit shader or
            // the Sprites/Default fallback.
            if (_material.HasProperty("_BaseColor")) _material.SetColor("_BaseColor", color);
            if (_material.HasProperty("_Color")) _material.SetColor("_Color", color);
        }

        private static Material TransparentMaterial()
        {
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            // Without URP's Unlit shader, the sprite shader is used with its default settings.
            if (shader == null) return new Material(Shader.Find("Sprites/Default"));
            var mat = new Material(shader);
            // These settings switch the URP material to alpha-blended transparency with no depth
            // writes and no back-face culling, drawn in the transparent queue.
            mat.SetFloat("_Surface", 1f); // Transparent.
            mat.SetFloat("_Blend", 0f);
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.renderQueue = 3000;
            return mat;
        }

        public void Show(Spot spot)
        {
            _root.SetActive(true);
            _root.transform.SetPositionAndRotation(spot.position, spot.Rotation);
            // Sizes are floored at 20 cm wide and 30 cm tall so that a degenerate spot still shows
            // a visible preview.
            float w = Mathf.Max(0.2f, spot.width);
            float h = Mathf.Max(0.3f, spot.height);
            Set(0, new Vector3(-w / 2f, h / 2f, 0), new Vector3(0.06f, h, 0.06f), 0f);
            Set(1, new Vector3(w / 2f, h / 2f, 0), new Vector3(0.06f, h, 0.06f), 0f);
            Set(2, new Vector3(0, h, 0), new Vector3(w, 0.06f, 0.06f), 0f);
            // Boards sit 5 cm in front of the frame plane and are 5% wider than the opening, each
            // rolled a few degrees around the local z axis.
            Set(3, new Vector3(0, h * 0.65f, -0.05f), new Vector3(w * 1.05f, 0.14f, 0.03f), 8f);
            Set(4, new Vector3(0, h * 0.42f, -0.05f), new Vector3(w * 1.05f, 0.14f, 0.03f), -6f);
            Set(5, new Vector3(0, h * 0.20f, -0.05f), new Vector3(w * 1.05f, 0.14f, 0.03f), 4f);
        }

        public void Hide() { _root.SetActive(false); }
        public void Destroy() { Object.Destroy(_root); }

        private void Set(int i, Vector3 position, Vector3 scale, float roll)
        {
            _parts[i].localPosition = position;
            _parts[i].localScale = scale;
            _parts[i].localRotation = Quaternion.Euler(0, 0, roll);
        }
    }
}
