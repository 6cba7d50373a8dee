// Stand-in for the Input System package: an action holds its bindings (control paths such as
// "<Keyboard>/e" or "<Mouse>/leftButton"); it is pressed while the stand-in Input holds one of their keys.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public partial struct InputBinding
    {
        public InputBinding(string path) { this.path = path; isComposite = false; isPartOfComposite = false; }
        public string path { get; set; }
        /// <summary>The stand-in rebinds nothing: the path itself.</summary>
        public string effectivePath => path;
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public partial class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding(binding));
        }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        /// <summary>True while the key (or mouse button) of one of its bindings is held.</summary>
        public bool IsPressed()
        {
            // Unlike the Input System, where an action reads as not pressed until Enable is
            // called, this stub reads its bindings at once; only keyboard and mouse paths count,
            // so a gamepad binding never presses it.
            foreach (InputBinding b in _bindings)
                if (InputActionRebindingExtensions.TryKey(b.effectivePath, out KeyCode key) && Input.GetKey(key)) return true;
            return false;
        }
    }

    public static partial class InputActionRebindingExtensions
    {
        /// <summary>The control's name as a player reads it: "E", "Space", "Left Button".</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
            => GetBindingDisplayString(action, bindingIndex, out _, out _);

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, out string deviceLayoutName, out string controlPath)
        {
            deviceLayoutName = controlPath = null;
            if (action == null || bindingIndex < 0 || bindingIndex >= action.bindings.Count) return "";
            string path = action.bindings[bindingIndex].effectivePath ?? "";
            int close = path.IndexOf('>');
            if (path.StartsWith("<") && close > 0) deviceLayoutName = path.Substring(1, close - 1);
            controlPath = path.Substring(path.LastIndexOf('/') + 1);
            // Names come from the path's last segment ("leftButton" gives "Left Button"), not from
            // the control display names that the Input System's device layouts give.
            return Display(controlPath);
        }

        private static string Display(string control)
        {
            if (control.Length == 1) return control.ToUpperInvariant();
            var words = new System.Text.StringBuilder();
            foreach (char c in control)
            {
                if (char.IsUpper(c) && words.Length > 0) words.Append(' ');
                words.Append(words.Length == 0 ? char.ToUpperInvariant(c) : c);
            }
            return words.ToString();
        }

        /// <summary>The stand-in key of a keyboard or mouse control path.</summary>
        internal static bool TryKey(string path, out KeyCode key)
        {
            key = KeyCode.None;
            if (string.IsNullOrEmpty(path)) return false;
            string device = path.StartsWith("<") && path.IndexOf('>') > 0 ? path.Substring(1, path.IndexOf('>') - 1) : "";
            string control = path.Substring(path.LastIndexOf('/') + 1);
            if (device == "Mouse")
            {
                switch (control)
                {
                    case "leftButton": key = KeyCode.Mouse0; return true;
                    case "rightButton": key = KeyCode.Mouse1; return true;
                    case "middleButton": key = KeyCode.Mouse2; return true;
                    default: return false;
                }
            }
            if (device != "Keyboard") return false;
            if (control.Length == 1 && char.IsDigit(control[0])) { key = KeyCode.Alpha0 + (control[0] - '0'); return true; }
            switch (control)
            {
                case "enter": key = KeyCode.Return; return true;
                case "leftCtrl": key = KeyCode.LeftControl; return true;
                case "rightCtrl": key = KeyCode.RightControl; return true;
            }
            return Enum.TryParse(control, true, out key) && key != KeyCode.None;
        }
    }
}
