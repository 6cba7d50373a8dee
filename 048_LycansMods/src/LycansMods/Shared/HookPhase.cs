/*
 * Two-value marker for hook timing, Before or After.
 */
namespace LycansMods.Shared
{
    public enum HookPhase { Before, After }
}
