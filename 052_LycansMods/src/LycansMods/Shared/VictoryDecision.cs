/*
 * Outcome answers; NoOpinion is zero, the value of an unset decision.
 */
#nullable enable
namespace LycansMods.Shared;

public enum VictoryDecision
{
    NoOpinion = 0,
    Continue = 1,
    Village = 2,
    Wolves = 3,
}
