namespace LycansMods.Shared;

/// <summary>
/// A mod's verdict on a candidate victory: no opinion, keep playing, or a win for one side.
/// </summary>
public enum VictoryDecision
{
    /// <summary>
    /// Zero, so a default value means no opinion.
    /// </summary>
    NoOpinion = 0,
    Continue = 1,
    Village = 2,
    Wolves = 3,
}
