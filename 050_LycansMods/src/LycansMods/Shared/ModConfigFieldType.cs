namespace LycansMods.Shared;

/// <summary>What a config field holds.</summary>
public enum ModConfigFieldType
{
    /// <summary>
    /// New kinds go at the end so existing numeric values stay the same.
    /// </summary>
    Bool,
    Int,
    Float,
    /// <summary>One value picked from a set of options.</summary>
    Choice,
}
