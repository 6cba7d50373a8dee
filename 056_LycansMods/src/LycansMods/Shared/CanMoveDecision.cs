namespace LycansMods.Shared
{
    /// <summary>
    /// Décision d'une règle sur le droit de se déplacer (<see cref="PlayerHooks.OnCanMove"/>).
    /// </summary>
    public enum CanMoveDecision
    {
        /// <summary>Pas d'avis — le défaut.</summary>
        NoOpinion = 0,

        /// <summary>Autorise le déplacement.</summary>
        Allow = 1,

        /// <summary>Interdit le déplacement.</summary>
        Deny = 2,
    }
}
