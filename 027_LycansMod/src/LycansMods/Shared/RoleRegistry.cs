namespace LycansMods.Shared;

/// <summary>Rôle du jeu, étendu aux rôles ajoutés par les mods.</summary>
public enum ExtendedRole
{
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
    /// <summary>
    /// Values are explicit and None is 10, not last, so keep the existing numbers when adding
    /// roles.
    /// </summary>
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
    Beast = 20,
}

/// <summary>Verdict de victoire : fin de partie ou continuation.</summary>
public enum VictoryDecision { NoOpinion, Continue, Village, Wolves }
