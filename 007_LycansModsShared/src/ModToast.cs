/*
 * Draws one boxed message near the top of the screen until a deadline. Show lazily creates a
 * single persistent carrier object, and each call replaces the text and restarts the timer.
 */
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>Court message affiché en haut de l'écran pendant quelques secondes.</summary>
    public sealed class ModToast : MonoBehaviour
    {
        private static ModToast _instance;
        private string _text;
        private float _until;
        private GUIStyle _style;

        public static void Show(string text, float seconds)
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("LycansModToast");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<ModToast>();
            }
            _instance._text = text;
            // Unscaled time keeps the countdown running even when the game's time scale is 0.
            _instance._until = Time.unscaledTime + seconds;
        }

        private void OnGUI()
        {
            if (_text == null || Time.unscaledTime > _until) return;
            // The style is built here, on first draw, because GUI.skin can only be read inside
            // OnGUI.
            if (_style == null) _style = new GUIStyle(GUI.skin.box) { richText = true, wordWrap = true, fontSize = 18, alignment = TextAnchor.MiddleCenter };
            float width = Mathf.Min(640f, Screen.width - 40f);
            GUI.Box(new Rect((Screen.width - width) / 2f, 80f, width, 48f), _text, _style);
        }
    }
}
