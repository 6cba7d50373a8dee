/*
 * Two-value phase marker; Before is zero, so an unset field reads Before.
 */
namespace LycansMods.Shared
{
    public enum HookPhase
    {
        Before = 0,
        After = 1,
    }
}
