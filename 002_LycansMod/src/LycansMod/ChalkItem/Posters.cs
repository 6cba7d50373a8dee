/*
 * Draws each chalk slot as a textured wall quad and keeps it in step with the shared chalk state.
 * Each frame, Update compares every slot's version from Plugin.State with the version last drawn.
 * On a change it destroys the old quad, and if the new version is nonzero it unpacks the slot's
 * words into a 64 by 32 grid. It then builds a quad with Create, which uses Texture and Material,
 * and adds a trigger collider. Retexture separately swaps the image on an existing quad and
 * destroys the texture it replaces.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
namespace LycansMod.ChalkItem
{
    /// <summary>Chalk posters shown on walls.</summary>
    internal sealed class Posters : MonoBehaviour
    {
        /// <summary>
        /// Width is twice the height, matching the 64 by 32 texture so each pixel stays square.
        /// </summary>
        public const float WidthMeters = 0.9f;
        public const float HeightMeters = 0.45f;

        private static readonly Color Board = new Color(0.16f, 0.2f, 0.18f, 0.92f);
        private static readonly Color Chalk = new Color(0.95f, 0.95f, 0.9f, 1f);

        /// <summary>
        /// Version last drawn per slot. It starts at 0, which Update treats as empty, so a slot
        /// whose version stays 0 never gets a quad.
        /// </summary>
        private readonly int[] _shown = new int[ChalkState.Slots];
        private readonly GameObject[] _quads = new GameObject[ChalkState.Slots];

        private void Update()
        {
            ChalkState state = Plugin.State;
            for (int slot = 0; slot < ChalkState.Slots; slot++)
            {
                // A missing state reads as version 0, which removes any quad that is already
                // drawn.
                int version = state != null ? state.Version(slot) : 0;
                if (version == _shown[slot])
                {
                    continue;
                }
                _shown[slot] = version;
                if (_quads[slot] != null)
                {
                    Destroy(_quads[slot]);
                    _quads[slot] = null;
                }
                if (version == 0)
                {
                    continue;
                }
                // Rebuild from snapshot words (64 x 32, y = 0 the top row).
                bool[,] bits = new bool[64, 32];
                for (int row = 0; row < ChalkState.Rows; row++)
                {
                    int word = state.Word(slot, row);
                    for (int col = 0; col < 32; col++)
                    {
                        int index = row * 32 + col;
                        // Each word packs 32 pixels, so two words make one 64-pixel row; for
                        // example row 3, col 5 gives index 101, which lands at x 37, y 1.
                        bits[index % 64, index / 64] = (word & (1 << col)) != 0;
                    }
                }
                _quads[slot] = Create("ChalkPoster_" + slot, bits, state.Position(slot), state.Normal(slot), state.Up(slot), 1f);
                MakeTargetable(_quads[slot], slot);
            }
        }

        public static GameObject Create(string name, bool[,] bits, Vector3 position, Vector3 normal, Vector3 up, float alpha)
        {
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's own collider is removed, so quads built by other callers have no
            // collider; only MakeTargetable adds a trigger.
            Destroy(quad.GetComponent<Collider>());
            quad.name = name;
            // The offset lifts the quad 12 mm off the surface so it does not z-fight with the
            // wall.
            quad.transform.position = position + normal.normalized * 0.012f; // proud of the wall
            // Forward points into the wall, so the visible side of Unity's quad, which faces its
            // negative Z, looks back out along the normal; up sets which way the top row points.
            quad.transform.rotation = Quaternion.LookRotation(-normal, up);
            quad.transform.localScale = new Vector3(WidthMeters, HeightMeters, 1f);
            Renderer renderer = quad.GetComponent<Renderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.material = Material(Texture(bits, alpha));
            return quad;
        }

        /// <summary>Gives a poster a trigger collider on the door's layer.</summary>
        private static void MakeTargetable(GameObject quad, int slot)
        {
            BoxCollider box = quad.AddComponent<BoxCollider>();
            // Local size is multiplied by the 0.9 by 0.45 by 1 scale, giving a world box of 0.9 by
            // 0.45 by 0.05 m.
            box.size = new Vector3(1f, 1f, 0.05f); // Quad local space: covers the whole face
            box.isTrigger = true;
            // PosterTag stores the slot this quad shows, so the slot can be read back from a hit
            // object.
            quad.AddComponent<PosterTag>().Slot = slot;
            Door door = FindObjectOfType<Door>();
            Collider doorArea = door != null ? door.GetComponentInChildren<Collider>() : null;
            // With no Door, or no collider under it, the quad keeps its default layer.
            if (doorArea != null)
            {
                quad.layer = doorArea.gameObject.layer;
            }
        }

        public static Texture2D Texture(bool[,] bits, float alpha)
        {
            Texture2D texture = new Texture2D(64, 32, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point; // chunky pixels
            texture.wrapMode = TextureWrapMode.Clamp;
            // alpha scales the board's own alpha, so at 1 the board stays at 0.92 while the chalk
            // is fully opaque.
            Color board = new Color(Board.r, Board.g, Board.b, Board.a * alpha);
            Color chalk = new Color(Chalk.r, Chalk.g, Chalk.b, alpha);
            Color[] pixels = new Color[64 * 32];
            // For example, grid row y 0 is written to texture row 31, and y 31 to row 0.
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // bits have y = 0 at the top; texture rows start at the bottom
                    pixels[(32 - 1 - y) * 64 + x] = bits[x, y] ? chalk : board;
                }
            }
            texture.SetPixels(pixels);
            // Apply uploads the pixels to the GPU; without it the new pixels are not shown.
            texture.Apply();
            return texture;
        }

        /// <summary>Swap a quad's texture.</summary>
        public static void Retexture(GameObject quad, bool[,] bits, float alpha)
        {
            Renderer renderer = quad.GetComponent<Renderer>();
            // The replaced texture is held so it can be destroyed once the new one is assigned,
            // rather than lingering in memory.
            Texture old = renderer.material.mainTexture;
            renderer.material.mainTexture = Texture(bits, alpha);
            // URP shaders sample _BaseMap, so it is set alongside mainTexture when the material
            // has it.
            if (renderer.material.HasProperty("_BaseMap"))
            {
                renderer.material.SetTexture("_BaseMap", renderer.material.mainTexture);
            }
            if (old != null)
            {
                Destroy(old);
            }
        }
        private static Material Material(Texture2D texture)
        {
            // URP Unlit: self-lit, transparent.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            Material material;
            if (shader == null)
            {
                // The blending of this fallback comes from the shader itself, so the transparency
                // settings below apply only on the URP path.
                material = new Material(Shader.Find("Sprites/Default"));
            }
            else
            {
                material = new Material(shader);
                material.SetFloat("_Surface", 1f); // transparent
                // _Blend 0 selects alpha blending, and the SrcAlpha and OneMinusSrcAlpha factors
                // mix the poster over what lies behind it by its alpha.
                material.SetFloat("_Blend", 0f);
                material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                // Depth writes are off so a poster does not hide transparent things drawn behind
                // it later.
                material.SetFloat("_ZWrite", 0f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.SetOverrideTag("RenderType", "Transparent");
                // In the transparent render queue posters draw after opaque geometry.
                material.renderQueue = (int)RenderQueue.Transparent;
                // A white base color leaves the texture's colors and alpha unchanged when the two
                // are multiplied.
                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", Color.white);
                }
            }
            material.mainTexture = texture;
            if (material.HasProperty("_BaseMap"))
            {
                material.SetTexture("_BaseMap", texture);
            }
            return material;
        }
    }
}
