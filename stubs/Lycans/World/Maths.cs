// Stand-in for the game's Maths helpers.
public static partial class Maths
{
    /// <summary>From a towards b by t (t is not clamped).</summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
