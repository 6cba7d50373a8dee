// Stand-in only: IMGUI draws nothing; the textures drawn by the current or last OnGUI pass are kept,
// with where they were drawn (for the host and tests).
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class GUI
    {
        /// <summary>Stand-in: the textures drawn since the last OnGUI pass began (position, texture).</summary>
        public static List<KeyValuePair<Rect, Texture>> Textures { get; } = new List<KeyValuePair<Rect, Texture>>();

        private static void Drew(Rect position, Texture image) { if (image != null) Textures.Add(new KeyValuePair<Rect, Texture>(position, image)); }
    }
}
