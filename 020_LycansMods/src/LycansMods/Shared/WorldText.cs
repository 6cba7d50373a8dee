/*
 * Creates TextMeshPro labels placed in the world under a parent transform. Create gets a font from
 * Font, which caches the first font it finds among the game's UI font, the TMP default and any
 * loaded font asset. When there is no font or an error occurs, Create returns null instead of
 * throwing, so callers must handle a null label.
 */
using System;
using TMPro;
using UnityEngine;

namespace LycansMods.Shared
{
    public static class WorldText
    {
        private static TMP_FontAsset _font;

        public static TextMeshPro Create(Transform parent, Vector3 localPosition, float size, Color color, string text)
        {
            GameObject textObject = null;
            try
            {
                var font = Font();
                if (font == null)
                {
                    return null;
                }

                // The object stays inactive while it is parented, positioned and configured, and
                // is activated only once font, size, color and text are set.
                textObject = new GameObject("WorldText");
                textObject.SetActive(false);
                // Passing false keeps localPosition relative to the parent instead of preserving
                // world placement.
                textObject.transform.SetParent(parent, false);
                textObject.transform.localPosition = localPosition;

                var label = textObject.AddComponent<TextMeshPro>();
                label.font = font;
                label.fontSize = size;
                label.alignment = TextAlignmentOptions.Center;
                label.color = color;
                label.text = text;
                textObject.SetActive(true);
                return label;
            }
            catch (Exception exception)
            {
                Log.Warning("[WorldText] Texte impossible : " + exception.Message);
                if (textObject != null)
                {
                    // A half-built object is destroyed, so a failed call leaves nothing in the
                    // scene.
                    UnityEngine.Object.Destroy(textObject);
                }
                return null;
            }
        }

        /// <summary>Borrows the native text font already loaded by the game.</summary>
        private static TMP_FontAsset Font()
        {
            if (_font != null)
            {
                return _font;
            }

            // Tries the game's action-shortcut label font first. Because a null result is never
            // cached, a later call looks again once the UI exists.
            var gameUi = GameManager.Instance != null ? GameManager.Instance.gameUI : null;
            var native = gameUi != null && gameUi.actionShortcut != null ? gameUi.actionShortcut.GetComponent<TextMeshProUGUI>() : null;
            _font = native != null ? native.font : null;
            if (_font == null)
            {
                _font = TMP_Settings.defaultFontAsset;
            }
            if (_font == null)
            {
                // Last resort: the first font asset of any kind already loaded in memory.
                TMP_FontAsset[] loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                _font = loaded.Length > 0 ? loaded[0] : null;
            }
            return _font;
        }
    }
}
