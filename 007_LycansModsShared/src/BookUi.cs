using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LycansMods.Shared
{
    /// <summary>
    /// Les fenêtres des mods habillées comme le grimoire : cuir, pages de parchemin, encre. Les
    /// briques sont celles de <see cref="Ui"/>, avec les couleurs du livre et des coins arrondis.
    /// </summary>
    public static class BookUi
    {
        /// <summary>0xRRGGBB en couleur, opaque sauf indication.</summary>
        private static Color Hex(int rgb, float a = 1f)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, a);
        }

        /// <summary>Le voile sombre derrière le livre ; Row, à peine teinté, se pose sur la page.</summary>
        public static readonly Color Night = Hex(0x0B0E0B, 0.86f);
        public static readonly Color Leather = Hex(0x4B2D1B);
        public static readonly Color LeatherDark = Hex(0x26160F);
        public static readonly Color Page = Hex(0xD2BC8D);
        public static readonly Color PaperLight = Hex(0xDCC596);
        public static readonly Color Ink = Hex(0x2A1B12);
        public static readonly Color InkSoft = Hex(0x644E38);
        public static readonly Color Red = Hex(0x74312C);
        public static readonly Color Gold = Hex(0x9D7138);
        public static readonly Color Row = Hex(0x5A3C22, 0.08f);

        /// <summary>
        /// A screen-space canvas of its own, above the game's (by sorting order), scaled against
        /// 1920×1080 and clickable. It survives scene loads.
        /// </summary>
        public static Canvas Overlay(string name, int sortingOrder)
        {
            GameObject root = new GameObject(name, typeof(RectTransform));
            Object.DontDestroyOnLoad(root);

            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;

            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();

            // Sans EventSystem, le canvas ne reçoit aucun clic ; on n'en crée un que s'il n'y en a pas.
            if (EventSystem.current == null && Object.FindObjectOfType<EventSystem>() == null)
            {
                GameObject system = new GameObject("LycansBookEventSystem");
                Object.DontDestroyOnLoad(system);
                system.AddComponent<EventSystem>();
                system.AddComponent<StandaloneInputModule>();
            }
            return canvas;
        }

        public static RectTransform Rect(Transform parent, string name) => Ui.Rect(parent, name);

        /// <summary>Un aplat aux coins arrondis (rayon 0 : coins droits).</summary>
        public static Image Panel(Transform parent, string name, Color color, float radius, bool raycast)
        {
            Image image = Ui.Panel(parent, name, color, raycast);
            if (radius > 0f) Ui.Round(image, radius);
            return image;
        }

        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color, FontStyles style,
            TextAlignmentOptions alignment) => Ui.Text(parent, text, size, color, style, alignment);

        /// <summary>Un bouton de <see cref="Ui.Button"/>, arrondi du rayon donné.</summary>
        public static Button Button(Transform parent, string label, Color background, Color textColor, float size,
            UnityAction onClick, float radius = 0f)
        {
            Button button = Ui.Button(parent, label, background, textColor, size, onClick);
            if (radius > 0f) Ui.Round(button.GetComponent<Image>(), radius);
            return button;
        }

        /// <summary>Stretches the rect over its parent, less the margins (left, right, top, bottom).</summary>
        public static RectTransform FillParent(RectTransform rect, float left, float right, float top, float bottom)
            => Ui.Fill(rect, left, right, top, bottom);

        /// <summary>Une taille fixe, au centre du parent.</summary>
        public static RectTransform Centered(RectTransform rect, float width, float height)
            => Ui.Center(rect, width, height, 0f, 0f);

        public static VerticalLayoutGroup Vertical(GameObject go, float spacing, RectOffset padding)
            => Ui.Vertical(go, spacing, padding);

        /// <summary>Une rangée ; ses enfants gardent leur largeur tant qu'on ne force pas l'étirement.</summary>
        public static HorizontalLayoutGroup Horizontal(GameObject go, float spacing = 8f,
            TextAnchor alignment = TextAnchor.MiddleLeft) => Ui.Horizontal(go, spacing, alignment);

        /// <summary>
        /// What the object asks of its layout group: preferred height and width, and flexible width
        /// (flex). A value left out is not touched.
        /// </summary>
        public static LayoutElement Size(Component target, float height = -1f, float width = -1f, float flex = -1f)
            => Ui.Layout(target, height, width, flex);
    }
}
