namespace LycansMods.Shared;
/// <summary>
/// A proposal starts Empty. The host must act before voting opens, and it ends Accepted or
/// Rejected.
/// </summary>
public enum ProposalStatus { Empty, PendingHost, Voting, Accepted, Rejected }
/// <summary>
/// Values are numbered in declaration order, so new roles are added at the end and existing ones
/// are never reordered.
/// </summary>
public enum ExtendedRole
{
    Villager,
    Alchemist,
    Hunter,
    Wolf,
    Porcupines,
    Knight,
    Alpha,
    Snake,
    LittleGirl,
    Rat,
    /// <summary>
    /// None sits in the middle, so values after it are still real roles and it cannot serve as an
    /// upper bound.
    /// </summary>
    None,
    Maire,
    BigWolf,
    Chef
}
/// <summary>Phase d'un hook par rapport à la méthode d'origine.</summary>
public enum HookPhase
{
    /// <summary>Avant la méthode.</summary>
    Before,
    /// <summary>Après la méthode.</summary>
    After,
}
