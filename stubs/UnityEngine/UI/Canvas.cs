// Stand-in for Unity's canvases (Canvas, CanvasGroup, CanvasScaler, GraphicRaycaster): nothing is
// drawn; their settings are kept, and a canvas group's interactable hides its controls from host clicks.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        internal override void OnAttached() { base.OnAttached(); RectTransform.Require(this); }
    }

    public partial class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;
        public float alpha { get => _alpha; set => _alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        /// <summary>Screen pixels per canvas unit: with ScaleWithScreenSize, the screen's ratio to the reference
        /// resolution, width and height weighed (in log scale) by matchWidthOrHeight.</summary>
        internal float Factor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f) return 1f;
            float logWidth = Mathf.Log(Screen.width / referenceResolution.x, 2f);
            float logHeight = Mathf.Log(Screen.height / referenceResolution.y, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, matchWidthOrHeight));
        }
    }

    public partial class GraphicRaycaster : UIBehaviour { }
}
