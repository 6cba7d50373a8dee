using System.Reflection.Emit;

namespace LycansMods.Shared;

/// <summary>When a hook callback runs relative to the game's own code.</summary>
public enum HookPhase
{
    /// <summary>Runs before the game's code.</summary>
    Before,
    /// <summary>
    /// Runs after the game's code.
    /// </summary>
    After,
}
