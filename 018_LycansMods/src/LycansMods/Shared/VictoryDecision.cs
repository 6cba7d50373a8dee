/*
 * Lists four verdicts on whether and how play ends.
 */
namespace LycansMods.Shared;

public enum VictoryDecision
{
    /// <summary>
    /// Value zero, so default instances read as NoOpinion.
    /// </summary>
    NoOpinion,
    Continue,
    Village,
    Wolves
}
