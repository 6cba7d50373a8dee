/*
 * Three values with fixed numbers: NoOpinion 0, Allow 1, Deny 2.
 */
namespace LycansMods.Shared
{
    public enum CanMoveDecision
    {
        NoOpinion = 0,
        Allow = 1,
        Deny = 2,
    }
}
