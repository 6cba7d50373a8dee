// Stand-in for uGUI's graphics (Graphic, Image, RawImage, Text, Mask, Shadow): they draw
// nothing and keep what is set on them.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Only a RectTransform is added here; Unity's Graphic also requires a CanvasRenderer,
        /// which this stub never adds.
        /// </summary>
        internal override void OnAttached() { base.OnAttached(); RectTransform.Require(this); }
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    /// <summary>The legacy uGUI text.</summary>
    public partial class Text : MaskableGraphic
    {
        private string _text = "";

        public virtual string text { get => _text; set => _text = value ?? ""; }
    }

    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
        internal override void OnAttached() { base.OnAttached(); RectTransform.Require(this); }
    }

    public partial class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}
