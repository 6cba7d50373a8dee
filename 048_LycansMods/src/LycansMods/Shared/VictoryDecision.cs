namespace LycansMods.Shared
{
    /// <summary>
    /// NoOpinion defers to other handlers or the default outcome.
    /// </summary>
    public enum VictoryDecision { NoOpinion, Continue, Village, Wolves }
}
