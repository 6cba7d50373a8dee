// Stand-in for the game's LightingManager, its sky: for the local time of day, the sun's course (up at 6 h, highest
// at noon, down at 18 h) and colour, the ambient light and the fog colour, set again at each UpdateLighting as the
// game's day gradients do (so what a mod multiplies in does not pile up). Plain values of the stand-in's own.
using UnityEngine;

public partial class LightingManager
{
    private static readonly Color DayAmbient = new Color(0.212f, 0.227f, 0.259f, 1f);
    private static readonly Color NightAmbient = new Color(0.04f, 0.05f, 0.09f, 1f);
    private static readonly Color DayFog = new Color(0.5f, 0.5f, 0.5f, 1f);
    private static readonly Color NightFog = new Color(0.05f, 0.06f, 0.1f, 1f);

    /// <summary>The sun's height: 1 at noon, 0 at 6 h and 18 h, below the horizon at night.</summary>
    private float SunHeight => Mathf.Sin((_localTimeOfDay - Dawn) / 12f * Mathf.PI);

    /// <summary>How much daylight there is: 1 by day, 0 by night, half at 6 h and 18 h.</summary>
    private float Daylight => Mathf.Clamp01(SunHeight * 4f + 0.5f);

    private void UpdateSky()
    {
        float course = (_localTimeOfDay - Dawn) / 12f;
        float height = SunHeight;
        float day = Daylight;
        if (directionalLight != null)
        {
            directionalLight.transform.rotation = Quaternion.Euler(course * 180f, 170f, 0f);
            directionalLight.color = Color.Lerp(new Color(1f, 0.62f, 0.38f, 1f), Color.white, Mathf.Clamp01(height * 3f));
        }
        RenderSettings.ambientLight = Color.Lerp(NightAmbient, DayAmbient, day);
        RenderSettings.fogColor = Color.Lerp(NightFog, DayFog, day);
    }
}
