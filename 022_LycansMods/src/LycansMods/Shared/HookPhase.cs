/*
 * Chooses whether a registered HookPipeline step runs before or after the hooked method.
 */
namespace LycansMods.Shared
{
    public enum HookPhase
    {
        Before = 0,
        After = 1,
    }
}
