// Stand-in for Unity's IMGUI: nothing is drawn. Controls keep and return their values; a button
// answers true once when the host clicks its label (GUI.Click) during the next OnGUI pass; the texts of the
// labels and boxes of the last pass are kept (GUI.Shown); a disabled button (GUI.enabled false) answers false;
// the focused text field takes the characters typed (Input.Type).
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }

    public partial class Event
    {
        /// <summary>
        /// Unity's Event.current is null outside OnGUI. Here it starts as a Layout event and keeps
        /// the last event assigned.
        /// </summary>
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Layout;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type <= EventType.MouseDrag;
        public void Use() { type = EventType.Used; }
    }

    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left, right, top, bottom;
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public partial class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(Texture image) { this.image = image; }
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public static GUIContent none => new GUIContent();
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Unlike Unity's copy, this leaves stretchWidth, stretchHeight, focused and border at
        /// their defaults instead of copying them.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; richText = other.richText;
            wordWrap = other.wordWrap; clipping = other.clipping; font = other.font; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        /// <summary>
        /// Unity takes the line height from the font. Here it is 1.2 times the font size, with a
        /// floor of 12, so font size 0 gives 14.4.
        /// </summary>
        public float lineHeight => Math.Max(fontSize, 12) * 1.2f;

        /// <summary>A rough text size: average glyph width 0.55 em, lines wrapped at the width.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = Plain(content?.text);
            float em = Math.Max(fontSize, 12);
            return new Vector2(text.Length * em * 0.55f + padding.horizontal, lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            string text = Plain(content?.text);
            float em = Math.Max(fontSize, 12);
            float perLine = Math.Max(1f, (width - padding.horizontal) / (em * 0.55f));
            int lines = 0;
            // For example, width 100 with no padding at font size 0 gives 100 / 6.6 ≈ 15.2
            // characters a line. A 40-character line then wraps to ceil(2.64) = 3 lines, 43.2
            // high.
            foreach (string line in text.Split('\n')) lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(line.Length / perLine)) : 1;
            return lines * lineHeight + padding.vertical;
        }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        internal static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]+>", "");
        public static GUIStyle none => new GUIStyle();
        /// <summary>
        /// Unity looks up the style with this name in the current skin. Here any name gives a new
        /// default style.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle();
    }

    public partial class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public Font font { get; set; }
    }

    public static partial class GUI
    {
        private static string _pending, _click;

        /// <summary>Stand-in: the next OnGUI pass answers true to the first button with this label.</summary>
        public static void Click(string label) { _pending = label; }
        /// <summary>Stand-in: the labels of the buttons drawn by the last OnGUI pass.</summary>
        public static System.Collections.Generic.List<string> Drawn { get; } = new System.Collections.Generic.List<string>();
        private static readonly System.Collections.Generic.List<string> Drawing = new System.Collections.Generic.List<string>();
        /// <summary>Stand-in: the texts of the labels and boxes drawn by the last OnGUI pass.</summary>
        public static System.Collections.Generic.List<string> Shown { get; } = new System.Collections.Generic.List<string>();
        private static readonly System.Collections.Generic.List<string> Showing = new System.Collections.Generic.List<string>();

        internal static void BeginPass() { _click = _pending; _pending = null; Drawing.Clear(); Showing.Clear(); Textures.Clear(); }
        internal static void EndPass()
        {
            if (_click != null) UnityEngine.UI.HostClicks.Unanswered(_click);
            _click = null;
            Drawn.Clear();
            Drawn.AddRange(Drawing);
            Drawn.AddRange(UnityEngine.UI.HostClicks.Labels());
            Shown.Clear();
            Shown.AddRange(Showing);
        }

        internal static void Show(string text)
        {
            string plain = GUIStyle.Plain(text).Trim();
            if (plain.Length > 0 && !Showing.Contains(plain)) Showing.Add(plain);
        }

        internal static bool Clicked(string label)
        {
            if (label == null) return false;
            string plain = GUIStyle.Plain(label).Trim();
            if (!Drawing.Contains(plain)) Drawing.Add(plain);
            if (!enabled) return false;
            if (_click == null || plain != GUIStyle.Plain(_click).Trim()) return false;
            _click = null;
            changed = true;
            return true;
        }

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";

        public static void Label(Rect position, string text) => Show(text);
        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
        public static void Label(Rect position, GUIContent content) => Show(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Show(content?.text);
        public static void Box(Rect position, string text) => Show(text);
        public static void Box(Rect position, string text, GUIStyle style) => Show(text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Show(content?.text);
        public static bool Button(Rect position, string text) => Clicked(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(text);
        public static bool Button(Rect position, GUIContent content) => Clicked(content?.text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(content?.text);
        public static bool Toggle(Rect position, bool value, string text) => Clicked(text) ? !value : value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Clicked(text) ? !value : value;
        public static string TextField(Rect position, string text) => Field(text, -1);
        public static string TextField(Rect position, string text, GUIStyle style) => Field(text, -1);
        public static string TextField(Rect position, string text, int maxLength) => Field(text, maxLength);
        /// <summary>
        /// The slider never moves here and returns the value it was given, where Unity lets the
        /// user drag it.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static void DrawTexture(Rect position, Texture image) => Drew(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Drew(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Drew(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => Drew(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => Drew(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        private static string _nextName, _focused;
        public static void SetNextControlName(string name) { _nextName = name; }
        /// <summary>
        /// Only FocusControl moves focus here. In Unity, clicking a text field also focuses it.
        /// </summary>
        public static void FocusControl(string name) { _focused = name; }
        public static string GetNameOfFocusedControl() => _focused ?? "";

        /// <summary>A text field: the focused one (named, then FocusControl) takes the characters typed (Input.Type), up to maxLength.</summary>
        internal static string Field(string text, int maxLength)
        {
            // Only text fields take the name from SetNextControlName. A button or label drawn in
            // between leaves the name for the next field, whereas Unity gives it to the very next
            // control.
            string name = _nextName;
            _nextName = null;
            Event e = Event.current;
            text = text ?? "";
            // Each key event with a character only appends that character. Backspace, Delete,
            // arrow keys and pasting change nothing here, unlike Unity's editing. At maxLength,
            // for example "abc" with maxLength 3, the text stays but the event is still used and
            // changed is set.
            if (!enabled || name == null || name != _focused || e == null || e.type != EventType.KeyDown || e.character == '\0') return text;
            e.Use();
            changed = true;
            return maxLength < 0 || text.Length < maxLength ? text + e.character : text;
        }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Windowed(id, clientRect, func, text);

        /// <summary>Runs a window's function: its title shows, and the mouse reads in the window's space (from its top-left).</summary>
        internal static Rect Windowed(int id, Rect rect, WindowFunction func, string text)
        {
            Show(text);
            Event e = Event.current;
            Vector2 mouse = e != null ? e.mousePosition : default;
            if (e != null) e.mousePosition = mouse - rect.position;
            try { func(id); }
            finally { if (e != null) e.mousePosition = mouse; }
            return rect;
        }
        /// <summary>
        /// A group shifts neither positions nor the mouse here. Unity measures both from the
        /// group's top-left corner.
        /// </summary>
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }

    public sealed partial class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static partial class GUILayout
    {
        /// <summary>
        /// Every option is this one shared object, so the sizes and expand flags passed in are
        /// ignored.
        /// </summary>
        private static readonly GUILayoutOption Option = new GUILayoutOption();
        public static GUILayoutOption Width(float width) => Option;
        public static GUILayoutOption Height(float height) => Option;
        public static GUILayoutOption MinWidth(float width) => Option;
        public static GUILayoutOption MaxWidth(float width) => Option;
        public static GUILayoutOption MinHeight(float height) => Option;
        public static GUILayoutOption MaxHeight(float height) => Option;
        public static GUILayoutOption ExpandWidth(bool expand) => Option;
        public static GUILayoutOption ExpandHeight(bool expand) => Option;

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Show(content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(content?.text);
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.Clicked(content?.text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(content?.text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Clicked(text) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text) ? !value : value;
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text, -1);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text, -1);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(text, maxLength);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text, maxLength);
        /// <summary>
        /// Unlike the text fields above, a text area takes no typed characters and returns its text
        /// unchanged.
        /// </summary>
        public static string TextArea(string text, params GUILayoutOption[] options) => text;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, string text) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => GUI.Windowed(id, screenRect, func, text);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Windowed(id, screenRect, func, text);
    }

    public static partial class GUILayoutUtility
    {
        /// <summary>
        /// Unity places the rectangle in the current layout. Here it always starts at 0,0, and
        /// GetLastRect returns an empty rectangle.
        /// </summary>
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { Vector2 s = style.CalcSize(content); return new Rect(0f, 0f, s.x, s.y); }
        public static Rect GetLastRect() => default;
    }

    public static partial class GUIUtility
    {
        /// <summary>
        /// This is only a string held in memory, where Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { }
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint;
    }
}
