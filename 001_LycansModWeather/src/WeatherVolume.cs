using LycansMods.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LycansMod.Weather;

// Volume of the weather sounds in the game's settings : a slider copied from the ambience row,
// saved in the player prefs.
internal static class WeatherVolume
{
    private const string Pref = "LYCANS_MOD_VOLUME_WEATHER";
    /// <summary>
    /// Defaults to full volume when never set.
    /// </summary>
    public static float Value => Mathf.Clamp01(PlayerPrefs.GetFloat(Pref, 1f));

    public static void Install()
    {
        On.SettingsUI.Start += (orig, self) =>
        {
            // The game's own Start runs first, so its sliders exist before the copy is made.
            orig(self);
            try { AddSlider(self); }
            catch (System.Exception ex) { Log.Warning($"[Weather] Curseur « Météo » non ajouté : {ex.Message}"); }
        };
    }

    // The game's ambience mixer group, else its sound-effects group
    public static AudioMixerGroup Mixer
        => AudioManager.Instance != null ? AudioManager.Instance.ambienceMixer ?? AudioManager.Instance.sfxMixer : null;

    // The copied row loses its localisation components, otherwise they would put the old label back.
    private static void AddSlider(SettingsUI ui)
    {
        if (ui == null || ui.ambienceVol == null || ui.sfxVol == null) return;
        // The row is the ancestor of the ambience slider that sits directly in the panel holding both sliders.
        Transform panel = CommonAncestor(ui.ambienceVol.transform, ui.sfxVol.transform);
        Transform row = ui.ambienceVol.transform;
        while (row != null && row.parent != panel) row = row.parent;
        // The name check stops a second copy if Start runs again.
        if (panel == null || row == null || panel.Find("LycansWeatherVolume") != null) return;
        var go = Object.Instantiate(row.gameObject, panel);
        go.name = "LycansWeatherVolume";
        go.transform.SetSiblingIndex(row.GetSiblingIndex() + 1);
        foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour != null && behaviour.GetType().Name == "LocalizeStringEvent") Object.DestroyImmediate(behaviour);
        foreach (var label in go.GetComponentsInChildren<TMP_Text>(true)) label.text = Translations.Text("Météo", "Weather");
        var slider = go.GetComponentInChildren<Slider>(true);
        if (slider == null) return;
        // A new event drops the listeners copied from the ambience slider.
        slider.onValueChanged = new Slider.SliderEvent();
        // Set without notifying, so opening the settings does not write the pref.
        slider.SetValueWithoutNotify(Value);
        slider.onValueChanged.AddListener(v => PlayerPrefs.SetFloat(Pref, Mathf.Clamp01(v)));
        // Without a layout group, the rows below move down one step and the copy takes the free place.
        if (panel.GetComponent<LayoutGroup>() == null && row is RectTransform source && go.transform is RectTransform copy)
        {
            // At least 30 units of height plus a 6-unit gap.
            float step = Mathf.Max(source.rect.height, 30f) + 6f;
            float anchor = source.anchoredPosition.y;
            foreach (Transform child in panel)
                if (child != row && child != go.transform && child is RectTransform shifted && shifted.anchoredPosition.y < anchor - .5f)
                    shifted.anchoredPosition -= new Vector2(0f, step);
            copy.anchoredPosition = source.anchoredPosition - new Vector2(0f, step);
        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(panel as RectTransform);
        Log.Info($"[Weather] Curseur « Météo » ajouté aux réglages du jeu (ligne {row.name} dans {panel.name}).");
    }

    private static Transform CommonAncestor(Transform a, Transform b)
    {
        for (Transform t = a.parent; t != null; t = t.parent)
            if (b.IsChildOf(t)) return t;
        return null;
    }
}
