namespace LycansMods.Shared;

public enum CanMoveDecision
{
    /// <summary>
    /// NoOpinion is 0, so default(CanMoveDecision) never allows or denies anything.
    /// </summary>
    NoOpinion = 0,
    Allow = 1,
    Deny = 2
}

public enum HookPhase
{
    Before,
    After
}

public enum ModConfigFieldType
{
    Bool,
    Int,
    Float,
    Choice
}

public enum ProposalStatus
{
    Empty,
    PendingHost,
    Voting,
    Accepted,
    Rejected
}

/// <summary>
/// Rôles du jeu, ceux d'origine et ceux des mods, y compris ceux ajoutés en renumérotant. L'API ne dépend donc plus des valeurs d'un assemblage mouvant.
/// </summary>
public enum ExtendedRole
{
    /// <summary>
    /// Explicit numbers keep values stable; None sits at 10, between the base roles and the added
    /// ones.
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
    Maire = 11,
    BigWolf = 12,
    Chef = 13,
    Judge = 14,
    Hermit = 15,
    Saboteur = 16,
    Carpenter = 17,
    Merchant = 18,
    Necromancer = 19,
    Beast = 20
}
