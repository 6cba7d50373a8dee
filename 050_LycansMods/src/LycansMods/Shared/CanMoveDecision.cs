namespace LycansMods.Shared;

/// <summary>A mod's verdict on whether a player may move.</summary>
public enum CanMoveDecision
{
    /// <summary>
    /// Zero, so a default value means no opinion.
    /// </summary>
    NoOpinion = 0,
    Allow = 1,
    Deny = 2,
}
