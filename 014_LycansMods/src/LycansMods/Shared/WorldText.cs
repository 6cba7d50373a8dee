using UnityEngine;
using TMPro;

namespace LycansMods.Shared
{
    // Helper partagé : un texte 3D rattaché à un transform (enfant de celui-ci),
    // avec la police déjà chargée par le jeu.
    public static class WorldText
    {
        private static TMP_FontAsset _font;

        // `size` : taille de police. null si la police du jeu n'est pas disponible.
        public static TextMeshPro Create(Transform parent, Vector3 localPosition, float size,
            Color color, string text)
        {
            GameObject holder = null;
            try
            {
                TMP_FontAsset font = Font();
                if (font == null) return null;
                holder = new GameObject("WorldText");
                // Kept inactive while the component is set up, so the text never shows with
                // default font or content.
                holder.SetActive(false);
                // false keeps local coordinates, so localPosition is relative to the parent.
                holder.transform.SetParent(parent, false);
                holder.transform.localPosition = localPosition;

                TextMeshPro tmp = holder.AddComponent<TextMeshPro>();
                tmp.font = font; tmp.fontSize = size;
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.color = color; tmp.text = text;
                holder.SetActive(true);
                return tmp;
            }
            catch (System.Exception e)
            {
                Log.Warning("[WorldText] Texte impossible : " + e.Message);
                // Removes a half-built object so a failed call leaves nothing in the scene.
                if (holder != null) UnityEngine.Object.Destroy(holder);
                return null;
            }
        }

        // Police du jeu : celle du raccourci d'action de l'interface, sinon la police
        // TMP par défaut, sinon la première police TMP chargée.
        private static TMP_FontAsset Font()
        {
            // Cached after the first font found; a null result is retried on later calls.
            if (_font != null) return _font;
            GameUI ui = GameManager.Instance != null ? GameManager.Instance.gameUI : null;
            TextMeshProUGUI shortcut = ui != null && ui.actionShortcut != null
                ? ui.actionShortcut.GetComponent<TextMeshProUGUI>() : null;
            _font = shortcut != null ? shortcut.font : null;
            if (_font == null) _font = TMP_Settings.defaultFontAsset;
            if (_font == null)
            {
                // Last fallback: any loaded TMP font, whichever comes first, so the choice is not
                // fixed.
                TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                _font = all.Length > 0 ? all[0] : null;
            }
            return _font;
        }
    }
}
