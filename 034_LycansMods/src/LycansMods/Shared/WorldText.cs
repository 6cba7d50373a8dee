/*
 * Creates centred TextMeshPro labels parented to any transform, for text shown in the 3D world.
 * Create resolves a font through Font, builds the object inactive, fills in the text settings and
 * then activates it; any failure is logged and turns into a null result that callers must handle.
 */
using System;
using TMPro;
using UnityEngine;

namespace LycansMods.Shared {
    /// <summary>Helper pour afficher du texte persistant au-dessus d'un joueur ou dans la map.</summary>
    public static class WorldText {
        private static TMP_FontAsset _font;

        public static TextMeshPro Create(Transform parent, Vector3 localPosition, float size, Color color, string text) {
            GameObject go = null;
            try {
                TMP_FontAsset font = Font();
                if (font == null) return null;

                go = new GameObject("WorldText");
                go.SetActive(false); // ajoute TextMeshPro avant le premier Awake.
                go.transform.SetParent(parent, false);
                go.transform.localPosition = localPosition;

                TextMeshPro tmp = go.AddComponent<TextMeshPro>();
                tmp.font = font;
                tmp.fontSize = size;
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.color = color;
                tmp.text = text;
                go.SetActive(true);
                return tmp;
            } catch (Exception e) {
                Log.Warning("[WorldText] Texte impossible : " + e.Message);
                if (go != null) UnityEngine.Object.Destroy(go);
                return null;
            }
        }

        /// <summary>
        /// The font is cached in a static field; a null result is not cached, so the lookup runs
        /// again on the next call.
        /// </summary>
        private static TMP_FontAsset Font() {
            if (_font != null) return _font;

            GameUI ui = GameManager.Instance != null ? GameManager.Instance.gameUI : null;
            // The first choice is the font of the game UI's action shortcut text, so world labels
            // match the interface.
            TextMeshProUGUI present = ui != null && ui.actionShortcut != null
                ? ui.actionShortcut.GetComponent<TextMeshProUGUI>()
                : null;
            _font = present != null ? present.font : null;

            // Falls back to the TextMeshPro default font, then to the first font asset already
            // loaded in memory.
            if (_font == null) _font = TMP_Settings.defaultFontAsset;
            if (_font == null) {
                TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                _font = fonts.Length > 0 ? fonts[0] : null;
            }

            return _font;
        }
    }
}
