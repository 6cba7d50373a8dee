/*
 * Before is zero, so an unset HookPhase reads as Before.
 */
#nullable enable
namespace LycansMods.Shared;

public enum HookPhase
{
    Before = 0,
    After = 1,
}
