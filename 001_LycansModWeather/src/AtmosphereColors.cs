using UnityEngine;

namespace LycansMod.Weather;

// Colours of the sky for the current moment and weather
internal struct AtmosphereColors
{
    /// <summary>
    /// Blend target above the horizon.
    /// </summary>
    public Color Zenith;
    /// <summary>
    /// Also darkened by 0.82 for the ground below.
    /// </summary>
    public Color Horizon;
    public Color Sun;
    public Color Ambient;
    public Color Cloud;
}
