/*
 * VictoryRules indexes Boxed by these values, so they must stay 0 to 3; NoOpinion cancels nothing.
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
