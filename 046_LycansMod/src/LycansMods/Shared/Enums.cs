namespace LycansMods.Shared
{
    // Avis d'un mod sur la possibilité de bouger.
    public enum CanMoveDecision
    {
        /// <summary>
        /// Zero is the default, so an uninitialised decision counts as no opinion.
        /// </summary>
        NoOpinion = 0,
        Allow = 1,
        Deny = 2,
    }

    // Moment d'exécution d'une passe du pipeline de crochets.
    public enum HookPhase
    {
        /// <summary>
        /// Before passes run ahead of the hooked method and After passes run once it has returned.
        /// </summary>
        Before = 0,
        After = 1,
    }

    // Type d'un champ du panneau de configuration des mods.
    public enum ModConfigFieldType
    {
        Bool = 0,
        Int = 1,
        Float = 2,
        Choice = 3,
    }

    // État d'une proposition soumise au vote.
    public enum ProposalStatus
    {
        /// <summary>
        /// Zero means no proposal, which is also the default value.
        /// </summary>
        Empty = 0,
        PendingHost = 1,
        Voting = 2,
        Accepted = 3,
        Rejected = 4,
    }

    // Avis d'un mod sur la fin de partie.
    public enum VictoryDecision
    {
        /// <summary>
        /// Zero is the default, so a mod that sets nothing gives no opinion on the end of the game.
        /// </summary>
        NoOpinion = 0,
        Continue = 1,
        Village = 2,
        Wolves = 3,
    }
}
