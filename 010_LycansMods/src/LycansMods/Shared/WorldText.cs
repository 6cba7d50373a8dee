/*
 * Creates floating TextMeshPro labels under a given transform, using a font found once and then
 * cached. Font tries the HUD's action-shortcut font, then the TMP default, then any loaded font
 * asset. Create returns null when no font is found or setup throws, so callers must handle null.
 */
using UnityEngine;
using TMPro;

namespace LycansMods.Shared
{
    /// <summary>Client-only floating 3D text, drawn with the game's own HUD font.</summary>
    public static class WorldText
    {
        /// <summary>
        /// Only a font that was found is kept; a null result is looked up again on the next call.
        /// </summary>
        private static TMP_FontAsset _font;

        public static TextMeshPro Create(Transform parent, Vector3 localPosition, float size, Color color, string text)
        {
            GameObject host = null;
            try
            {
                TMP_FontAsset font = Font();
                if (font == null) return null;  // No known-good font asset is live yet.

                host = new GameObject("WorldText");
                // Kept inactive until fully set up, so the component's enable logic runs with font
                // and text already assigned.
                host.SetActive(false);
                // Passing false keeps local coordinates, so localPosition is relative to the
                // parent.
                host.transform.SetParent(parent, false);
                host.transform.localPosition = localPosition;

                var label = host.AddComponent<TextMeshPro>();
                label.font = font;
                label.fontSize = size;
                label.alignment = TextAlignmentOptions.Center;
                label.color = color;
                label.text = text;
                host.SetActive(true);
                return label;
            }
            catch (System.Exception e)
            {
                Log.Warning("[WorldText] Texte impossible : " + e.Message);
                // Removes the half-built object so a failure leaves nothing behind.
                if (host != null) Object.Destroy(host);
                return null;
            }
        }

        private static TMP_FontAsset Font()
        {
            if (_font != null) return _font;
            // Same asset as the HUD's action shortcut hint.
            var gameUI = GameManager.Instance != null ? GameManager.Instance.gameUI : null;
            TextMeshProUGUI hint = gameUI != null && gameUI.actionShortcut != null
                ? gameUI.actionShortcut.GetComponent<TextMeshProUGUI>() : null;
            _font = hint != null ? hint.font : null;
            if (_font == null) _font = TMP_Settings.defaultFontAsset;
            // Last resort: any loaded font asset.
            if (_font == null)
            {
                var live = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                // The first asset the search returns, whichever that is.
                _font = live.Length > 0 ? live[0] : null;
            }
            return _font;
        }
    }
}
