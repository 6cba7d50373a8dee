/*
 * Creates a centered TextMeshPro label at a local position under a parent transform, using a font
 * found once and cached. On any failure it logs a warning, removes the half-built object and
 * returns null, so callers must handle a null result.
 */
using TMPro;
using UnityEngine;

namespace LycansMods.Shared
{
    public static class WorldText
    {
        /// <summary>
        /// Once found, the font is never looked up again.
        /// </summary>
        static TMP_FontAsset _font;

        public static TextMeshPro Create(Transform parent, Vector3 localPosition, float size, Color color, string text)
        {
            GameObject feedback = null;
            try
            {
                var font = Font();
                // Without a font, no object is created at all.
                if (font == null) return null;
                feedback = new GameObject("WorldText");
                // The object stays inactive while being configured and is switched on only after
                // the text is set.
                feedback.SetActive(false);
                // false keeps the given position relative to the parent.
                feedback.transform.SetParent(parent, false);
                feedback.transform.localPosition = localPosition;
                var label = feedback.AddComponent<TextMeshPro>();
                label.font = font;
                label.fontSize = size;
                label.alignment = TextAlignmentOptions.Center;
                label.color = color;
                label.text = text;
                feedback.SetActive(true);
                return label;
            }
            catch (System.Exception error)
            {
                Log.Warning("[WorldText] Texte impossible : " + error.Message);
                // Removes the partly built object so no stray label is left behind.
                if (feedback != null) Object.Destroy(feedback);
                return null;
            }
        }

        static TMP_FontAsset Font()
        {
            if (_font != null) return _font;
            var ui = GameManager.Instance != null ? GameManager.Instance.gameUI : null;
            // Lookup order: the font of the action-shortcut text, then the TMP default font, then
            // the first loaded font asset. The result is null if none exist.
            var source = ui != null && ui.actionShortcut != null ? ui.actionShortcut.GetComponent<TextMeshProUGUI>() : null;
            _font = source != null ? source.font : null;
            if (_font == null) _font = TMP_Settings.defaultFontAsset;
            if (_font == null)
            {
                var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                _font = fonts.Length > 0 ? fonts[0] : null;
            }
            return _font;
        }
    }
}
