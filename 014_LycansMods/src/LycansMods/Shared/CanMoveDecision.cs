/*
 * Three-valued movement verdict; NoOpinion is zero, so an unset field reads NoOpinion.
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
