namespace LycansMods.Shared
{
    public enum CanMoveDecision
    {
        /// <summary>
        /// Neutral vote; leaves the decision to other rules.
        /// </summary>
        NoOpinion, // aucun avis exprimé
        Allow,     // mouvement autorisé
        Deny,      // mouvement refusé
    }
}
