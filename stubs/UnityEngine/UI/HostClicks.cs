// Stand-in's own (not a Unity API): lets the host click uGUI controls by their label. A label that
// the IMGUI pass did not answer (GUI.Click) clicks the first active, interactable Button or Toggle
// whose own or child Text / TMP_Text reads it (rich-text tags stripped), as a left click would. It also
// selects an input field by its GameObject's name, and reads the texts of the active canvases.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public static class HostClicks
    {
        /// <summary>Called by GUI at the end of an OnGUI pass with the label no IMGUI button took; true if a control took it.</summary>
        internal static bool Unanswered(string label)
        {
            if (label == null) return false;
            string wanted = Plain(label);
            foreach (Selectable control in Clickable())
            {
                if (!Reads(control, wanted)) continue;
                Click(control);
                return true;
            }
            return false;
        }

        /// <summary>The labels of the uGUI buttons and toggles that a click would reach now.</summary>
        public static IEnumerable<string> Labels()
        {
            var labels = new List<string>();
            foreach (Selectable control in Clickable())
                foreach (string text in Texts(control))
                    if (text.Length > 0 && !labels.Contains(text)) labels.Add(text);
            return labels;
        }

        /// <summary>Selects the active, interactable TMP_InputField of that GameObject name, as a click into it would
        /// (a click elsewhere selects nothing); true if there was one.</summary>
        public static bool Focus(string name)
        {
            TMPro.TMP_InputField field = null;
            foreach (TMPro.TMP_InputField input in Object.FindObjectsOfType<TMPro.TMP_InputField>())
                if (input.name == name && input.IsActive() && input.IsInteractable() && Reachable(input)) { field = input; break; }
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(field != null ? field.gameObject : null);
            return field != null;
        }

        /// <summary>The texts (Text and TMP_Text) shown on the active canvases, in the order of their hierarchy.</summary>
        public static IEnumerable<string> CanvasTexts()
        {
            foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>())
            {
                if (!canvas.isActiveAndEnabled) continue;
                foreach (Graphic graphic in canvas.GetComponentsInChildren<Graphic>())
                    if (graphic.isActiveAndEnabled && (graphic is Text || graphic is TMPro.TMP_Text))
                        yield return (graphic as Text)?.text ?? ((TMPro.TMP_Text)graphic).text;
            }
        }

        private static IEnumerable<Selectable> Clickable()
        {
            foreach (Selectable control in Object.FindObjectsOfType<Selectable>())
                if ((control is Button || control is Toggle) && control.IsActive() && control.IsInteractable() && Reachable(control))
                    yield return control;
        }

        /// <summary>A CanvasGroup that blocks no raycasts lets the pointer through its controls.</summary>
        private static bool Reachable(Component control)
        {
            for (Transform t = control.transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.blocksRaycasts) return false;
                    if (group.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return true;
        }

        private static bool Reads(Selectable control, string wanted)
        {
            foreach (string text in Texts(control)) if (text == wanted) return true;
            return false;
        }

        private static IEnumerable<string> Texts(Selectable control)
        {
            foreach (Text text in control.GetComponentsInChildren<Text>()) if (Owns(control, text)) yield return Plain(text.text);
            foreach (TMPro.TMP_Text text in control.GetComponentsInChildren<TMPro.TMP_Text>()) if (Owns(control, text)) yield return Plain(text.text);
        }

        /// <summary>A text reads for the nearest button or toggle above it: a click on a control nested in another lands on the inner one.</summary>
        private static bool Owns(Selectable control, Component text)
        {
            for (Transform t = text.transform; t != null; t = t.parent)
                foreach (Selectable owner in t.GetComponents<Selectable>())
                    if (owner is Button || owner is Toggle) return owner == control;
            return false;
        }

        /// <summary>Tags stripped, runs of white space read as one (the host's typed label has single spaces), trimmed.</summary>
        public static string Plain(string text) => Regex.Replace(Regex.Replace(text ?? "", "<[^>]+>", ""), @"\s+", " ").Trim();

        /// <summary>Selects the control and sends a left click to every pointer-click handler of its GameObject.</summary>
        private static void Click(Selectable control)
        {
            EventSystem system = EventSystem.current;
            if (system != null) system.SetSelectedGameObject(control.gameObject);
            var data = new PointerEventData(system) { button = PointerEventData.InputButton.Left };
            foreach (IPointerClickHandler handler in control.GetComponents<IPointerClickHandler>())
            {
                try { handler.OnPointerClick(data); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }
    }
}
