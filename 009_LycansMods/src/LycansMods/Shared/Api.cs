namespace LycansMods.Shared
{
    /// <summary>
    /// Contrat versionné commun aux mods Lycans. Les valeurs numériques sont
    /// échangées entre assemblées différentes ; ne jamais renuméroter une valeur
    /// déjà distribuée.
    /// </summary>
    public enum CanMoveDecision
    {
        /// <summary>N'impose aucun changement. La valeur vaut donc "continuer".</summary>
        NoOpinion = 0,
        /// <summary>Autorise explicitement l'entrée de la pièce.</summary>
        Allow = 1,
        /// <summary>Refuse explicitement l'entrée de la pièce.</summary>
        Deny = 2,
    }

    /// <summary>Cycle de vie d'une proposition de role comptee par serveur et generation.</summary>
    public enum ProposalStatus
    {
        /// <summary>
        /// Empty is 0, so a default-initialised value reads as no proposal.
        /// </summary>
        Empty = 0,
        PendingHost = 1,
        Voting = 2,
        Accepted = 3,
        Rejected = 4,
    }

    /// <summary>Verdict additionnel des regles de victoire dédiées aux mods.</summary>
    public enum VictoryDecision
    {
        /// <summary>
        /// NoOpinion is 0 so an unset verdict defers to the other rules instead of ending the game.
        /// </summary>
        NoOpinion = 0,
        Continue = 1,
        Village = 2,
        Wolves = 3,
    }

    /// <summary>Types de champ d'un réglage de mod.</summary>
    public enum ModConfigFieldType
    {
        /// <summary>
        /// These numbers cross assembly boundaries; appending new types is fine, renumbering is
        /// not.
        /// </summary>
        Bool = 0,
        Int = 1,
        Float = 2,
        Choice = 3,
    }

    /// <summary>Les roles du jeu, suivis des roles ajoutés par les mods.</summary>
    public enum ExtendedRole
    {
        /// <summary>
        /// Values 0 to 10 follow the game's own role order; mod roles start at 11, after None.
        /// </summary>
        Villager = 0,
        Alchemist = 1,
        Hunter = 2,
        Wolf = 3,
        Porcupines = 4,
        Knight = 5,
        Alpha = 6,
        Snake = 7,
        LittleGirl = 8,
        Rat = 9,
        None = 10,
        /// <summary>
        /// New roles must take numbers above the highest used here.
        /// </summary>
        Maire = 11,
        BigWolf = 12,
        Chef = 13,
        Judge = 14,
        Hermit = 15,
        Saboteur = 16,
        Carpenter = 17,
        Merchant = 18,
        Necromancer = 19,
        Beast = 20,
    }
}
