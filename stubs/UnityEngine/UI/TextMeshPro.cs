// Stand-in for TextMesh Pro: texts keep what is set on them and draw nothing;
// the default font is a blank placeholder. The selected input field takes the characters typed (Input.Type).
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 16385, Midline = 16386, MidlineRight = 16388
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public partial class TMP_FontAsset : ScriptableObject { }

    public static partial class TMP_Settings
    {
        private static TMP_FontAsset _default;
        /// <summary>Missing art: a blank font asset, made once.</summary>
        public static TMP_FontAsset defaultFontAsset => _default != null ? _default : _default = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        private TMP_FontAsset _font;

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get => _font != null ? _font : _font = TMP_Settings.defaultFontAsset; set => _font = value; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }

    }

    public partial class TextMeshProUGUI : TMP_Text { }

    /// <summary>A text in the world (not on a canvas).</summary>
    public partial class TextMeshPro : TMP_Text { }

    public partial class TMP_InputField : Selectable
    {
        [Serializable] public partial class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }

        private string _text = "";

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        /// <summary>Cut to the character limit; raises onValueChanged and shows the text in its text component.</summary>
        public string text
        {
            get => _text;
            set
            {
                string input = value ?? "";
                if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
                if (_text == input) return;
                _text = input;
                if (textComponent != null) textComponent.text = input;
                if (placeholder != null) placeholder.enabled = input.Length == 0;
                onValueChanged.Invoke(input);
            }
        }

        /// <summary>While the event system has it selected, each character typed is added as uGUI reads the keyboard (onValueChanged raised).</summary>
        private void OnGUI()
        {
            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.character != '\0' && IsInteractable()
                && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                text += e.character;
        }
    }
}
