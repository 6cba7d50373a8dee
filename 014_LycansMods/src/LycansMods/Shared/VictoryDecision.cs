/*
 * Four-valued victory verdict; NoOpinion is zero, so an unset field reads NoOpinion.
 */
namespace LycansMods.Shared
{
    public enum VictoryDecision
    {
        NoOpinion = 0,
        Continue = 1,
        Village = 2,
        Wolves = 3,
    }
}
