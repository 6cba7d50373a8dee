namespace LycansMods.Shared
{
    /// <summary>Décision d'une étape sur le droit de se déplacer.</summary>
    public enum CanMoveDecision
    {
        /// <summary>
        /// Zero value, so a default decision passes no opinion.
        /// </summary>
        NoOpinion,
        Allow,
        Deny,
    }
}
