/*
 * Shared enums for hook timing, movement permission votes and victory decisions.
 */
namespace LycansMods.Shared
{
    public enum HookPhase
    {
        Before,
        After
    }

    public enum CanMoveDecision
    {
        NoOpinion,
        Allow,
        Deny
    }

    public enum VictoryDecision
    {
        NoOpinion,
        Continue,
        Village,
        Wolves
    }
}
