namespace LycansMods.Shared
{
    /// <summary>Rôles du jeu et des mods.</summary>
    public enum ExtendedRole { Villager, Alchemist, Hunter, Wolf, Porcupines, Knight, Alpha, Snake, LittleGirl, Rat, None, Maire, BigWolf, Chef }

    /// <summary>Avis formulé par une étape de déplacement, dans l'ordre de priorité.</summary>
    public enum CanMoveDecision { NoOpinion, Allow, Deny }

    /// <summary>Phase d'une étape de <see cref="HookPipeline"/> : avant ou après la méthode du jeu.</summary>
    public enum HookPhase { Before, After }

    /// <summary>Nature d'un champ de réglage exposé.</summary>
    public enum ModConfigFieldType
    {
        /// <summary>Oui/non.</summary>
        Bool,

        /// <summary>Entier.</summary>
        Int,

        /// <summary>Réel.</summary>
        Float,

        /// <summary>Un choix parmi une liste.</summary>
        Choice,
    }

    /// <summary>État d'une proposition.</summary>
    public enum ProposalStatus { Empty, PendingHost, Voting, Accepted, Rejected }
}
