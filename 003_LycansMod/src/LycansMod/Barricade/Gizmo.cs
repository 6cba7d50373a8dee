/*
 * Draws a translucent preview of where a barricade would go. One root object, kept across scene
 * loads, holds six collider-less cubes that share a single transparent material and cast no
 * shadows. Show moves the root onto a spot and lays out two posts, a crossbar and three tilted
 * planks from the spot's size. Hide and Destroy act on the same root, which starts hidden.
 */
using UnityEngine;

namespace LycansMod.Barricade
{
    /// <summary>Marque la portée des planches avant de poser : deux montants, une traverse
    /// et les planches à leurs places.</summary>
    internal sealed class Gizmo
    {
        private readonly GameObject _root;
        private readonly Material _material;
        /// <summary>
        /// Indexes 0 and 1 are the posts, 2 the crossbar and 3 to 5 the planks, as laid out in
        /// Show.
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
                // The collider is removed so the preview has no physical presence.
                Object.Destroy(part.GetComponent<Collider>());
                part.transform.SetParent(_root.transform, false);
                var renderer = part.GetComponent<Renderer>();
                // Every part shares one material, so a single SetColor call tints them all.
                renderer.sharedMaterial = _material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _parts[i] = part.transform;
            }
            SetColor(color);
            _root.SetActive(false);
        }

        public void SetColor(Color color)
        {
            // Both property names are tried: URP shaders read _BaseColor, while built-in ones such
            // as Sprites/Default read _Color.
            if (_material.HasProperty("_BaseColor")) _material.SetColor("_BaseColor", color);
            if (_material.HasProperty("_Color")) _material.SetColor("_Color", color);
        }

        private static Material TransparentMaterial()
        {
            // Without the URP unlit shader, Sprites/Default is used. Otherwise the material is
            // switched to alpha-blended transparency with no depth writes and no culling.
            Shader urp = Shader.Find("Universal Render Pipeline/Unlit");
            if (urp == null)
            {
                return new Material(Shader.Find("Sprites/Default"));
            }
            var material = new Material(urp);
            material.SetFloat("_Surface", 1f);
            material.SetFloat("_Blend", 0f);
            material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_Cull", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return material;
        }

        public void Show(Spot spot)
        {
            _root.SetActive(true);
            _root.transform.SetPositionAndRotation(spot.position, spot.Rotation);
            // Minimum sizes, a width of 0.2 and a height of 0.3, keep the preview visible on very
            // small spots.
            float w = Mathf.Max(0.2f, spot.width), h = Mathf.Max(0.3f, spot.height);
            Set(0, new Vector3(-w / 2f, h / 2f, 0f), new Vector3(0.06f, h, 0.06f), 0f);
            Set(1, new Vector3(w / 2f, h / 2f, 0f), new Vector3(0.06f, h, 0.06f), 0f);
            Set(2, new Vector3(0f, h, 0f), new Vector3(w, 0.06f, 0.06f), 0f);
            // The planks sit 0.05 in front of the posts, 5 percent wider than the opening, each
            // rolled a few degrees.
            Set(3, new Vector3(0f, h * 0.65f, -0.05f), new Vector3(w * 1.05f, 0.14f, 0.03f), 8f);
            Set(4, new Vector3(0f, h * 0.42f, -0.05f), new Vector3(w * 1.05f, 0.14f, 0.03f), -6f);
            Set(5, new Vector3(0f, h * 0.2f, -0.05f), new Vector3(w * 1.05f, 0.14f, 0.03f), 4f);
        }

        public void Hide()
        {
            _root.SetActive(false);
        }

        public void Destroy()
        {
            Object.Destroy(_root);
        }

        /// <summary>
        /// Roll turns the part about its local z, tilting it within the plane of the opening.
        /// </summary>
        private void Set(int i, Vector3 position, Vector3 scale, float roll)
        {
            _parts[i].localPosition = position;
            _parts[i].localScale = scale;
            _parts[i].localRotation = Quaternion.Euler(0f, 0f, roll);
        }
    }
}
