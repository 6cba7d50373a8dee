using System.Linq;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Section « Mods » du menu des réglages du jeu : tant que ce menu est ouvert, chaque mod
    /// enregistré dans <see cref="ModConfigRegistry"/> y montre son interrupteur et ses réglages.
    /// Installé une seule fois, quel que soit le nombre de mods qui le demandent ; un autre écran
    /// (le grimoire) peut le remplacer.
    /// </summary>
    public sealed class ModConfigPanel : MonoBehaviour
    {
        private static ModConfigPanel _instance;
        private Vector2 _scroll;

        /// <summary>Un autre écran de réglages a pris la place du panneau.</summary>
        public static bool Replaced { get; set; }

        public static void EnsureInstalled()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("LycansModConfigPanel");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ModConfigPanel>();
        }

        private static bool SettingsOpen()
        {
            SettingsUI settings = FindObjectOfType<SettingsUI>();
            return settings != null && settings.isActiveAndEnabled;
        }

        private void OnGUI()
        {
            if (Replaced || !SettingsOpen()) return;
            float width = Mathf.Min(520f, Screen.width - 40f);
            GUILayout.BeginArea(new Rect(Screen.width - width - 20f, 20f, width, Screen.height - 40f), "Mods", GUI.skin.window);
            _scroll = GUILayout.BeginScrollView(_scroll);
            foreach (ModConfigSection section in ModConfigRegistry.Sections.Where(s => !s.IsInfo).OrderBy(s => s.DisplayName))
            {
                bool enabled = section.GetEnabled();
                if (GUILayout.Button((enabled ? "[x] " : "[ ] ") + section.DisplayName) && section.SetEnabled != null)
                    section.SetEnabled(!enabled);
                if (!enabled) continue;
                foreach (ModConfigField field in section.Fields)
                {
                    float raw = field.GetRaw();
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(field.Label + " : " + field.Format(raw));
                    if (field.Type == ModConfigFieldType.Bool)
                    {
                        if (GUILayout.Button(section.DisplayName + " / " + field.Label)) field.SetRaw(raw != 0f ? 0f : 1f);
                    }
                    else
                    {
                        float step = field.Type == ModConfigFieldType.Float ? (field.Max - field.Min) / 20f : 1f;
                        if (GUILayout.Button(section.DisplayName + " / " + field.Label + " -")) field.SetRaw(Mathf.Max(field.Min, raw - step));
                        if (GUILayout.Button(section.DisplayName + " / " + field.Label + " +")) field.SetRaw(Mathf.Min(field.Max, raw + step));
                    }
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
    }
}
