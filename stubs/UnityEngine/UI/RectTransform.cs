// Stand-in for Unity's RectTransform: anchors, pivot, size and position kept as set; rect and offsets
// computed from them and from the parent's rect, as in Unity.
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _anchoredPosition;

        public Vector2 anchorMin { get => _anchorMin; set { _anchorMin = value; hasChanged = true; } }
        public Vector2 anchorMax { get => _anchorMax; set { _anchorMax = value; hasChanged = true; } }
        public Vector2 pivot { get => _pivot; set { _pivot = value; hasChanged = true; } }
        public Vector2 sizeDelta { get => _sizeDelta; set { _sizeDelta = value; hasChanged = true; } }

        /// <summary>The pivot's place from the anchors' reference point; also moves localPosition.</summary>
        public Vector2 anchoredPosition
        {
            get => _anchoredPosition;
            set
            {
                _anchoredPosition = value;
                Vector2 reference = AnchorReference();
                Vector3 p = localPosition;
                localPosition = new Vector3(reference.x + value.x, reference.y + value.y, p.z);
            }
        }
        /// <summary>Lower left corner's distance from the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta = _sizeDelta - offset;
                anchoredPosition = _anchoredPosition + Vector2.Scale(offset, Vector2.one - _pivot);
            }
        }
        /// <summary>Upper right corner's distance from the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta = _sizeDelta + offset;
                anchoredPosition = _anchoredPosition + Vector2.Scale(offset, _pivot);
            }
        }

        /// <summary>The rect in local space: the parent's rect between the anchors, grown by sizeDelta, placed around
        /// the pivot. A root screen-space canvas spans the screen (divided by its scaler's factor).</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = ParentSize();
                Canvas canvas = parent is RectTransform ? null : GetComponent<Canvas>();
                if (canvas != null && canvas.renderMode != RenderMode.WorldSpace)
                {
                    UI.CanvasScaler scaler = GetComponent<UI.CanvasScaler>();
                    size /= scaler != null ? scaler.Factor() : 1f;
                }
                else size = Vector2.Scale(size, _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Stand-in: Instantiate copies the rect of the original's RectTransform.</summary>
        internal void CopyRect(RectTransform source)
        {
            _anchorMin = source._anchorMin; _anchorMax = source._anchorMax; _pivot = source._pivot;
            _sizeDelta = source._sizeDelta; _anchoredPosition = source._anchoredPosition;
        }

        /// <summary>A root canvas (or a rect outside any) spans the screen.</summary>
        private Vector2 ParentSize()
        {
            if (parent is RectTransform p) { Rect r = p.rect; return new Vector2(r.width, r.height); }
            return new Vector2(Screen.width, Screen.height);
        }

        private Vector2 AnchorReference()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            Vector2 a = _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot);
            return new Vector2(r.x + r.width * a.x, r.y + r.height * a.y);
        }
    }
}
