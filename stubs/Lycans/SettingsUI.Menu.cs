// Stand-in for the game's settings menu, its screen (no art: blank placeholders): a panel of volume rows, each a
// label and a slider — the ambience, then the sound effects — shown and hidden as the game's menu button does.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class SettingsUI
{
    /// <summary>The player opens the settings (built on the first opening, then shown again).</summary>
    public static SettingsUI Open()
    {
        SettingsUI settings = FindObjectOfType<SettingsUI>(true);
        if (settings == null)
        {
            var screen = new GameObject("SettingsUI", typeof(RectTransform));
            screen.SetActive(false);
            screen.AddComponent<Canvas>();
            settings = screen.AddComponent<SettingsUI>();
            var panel = new GameObject("Panel", typeof(RectTransform));
            panel.transform.SetParent(screen.transform, false);
            panel.AddComponent<VerticalLayoutGroup>();
            settings.ambienceVol = VolumeRow(panel.transform, "Ambience", "Ambiance");
            settings.sfxVol = VolumeRow(panel.transform, "SFX", "Effets sonores");
        }
        settings.gameObject.SetActive(true);
        return settings;
    }

    /// <summary>The player closes the settings.</summary>
    public static void Close()
    {
        SettingsUI settings = FindObjectOfType<SettingsUI>();
        if (settings != null) settings.gameObject.SetActive(false);
    }

    private static Slider VolumeRow(Transform panel, string name, string label)
    {
        var row = new GameObject(name, typeof(RectTransform));
        row.transform.SetParent(panel, false);
        var text = new GameObject("Label", typeof(RectTransform));
        text.transform.SetParent(row.transform, false);
        text.AddComponent<TextMeshProUGUI>().text = label;
        var slider = new GameObject("Slider", typeof(RectTransform));
        slider.transform.SetParent(row.transform, false);
        Slider control = slider.AddComponent<Slider>();
        control.value = 1f;
        return control;
    }
}
