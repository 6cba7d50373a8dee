/*
 * Holds the enums shared across the mods, with roles, decisions, proposal states, config field
 * types and hook phases.
 */
namespace LycansMods.Shared
{
    /// <summary>
    /// Each role has a fixed numeric value, so the numbers stay stable if the members are
    /// reordered.
    /// </summary>
    public enum ExtendedRole
    {
        Villager = 0, Alchemist = 1, Hunter = 2, Wolf = 3, Porcupines = 4,
        Knight = 5, Alpha = 6, Snake = 7, LittleGirl = 8, Rat = 9, None = 10, Maire = 11,
        BigWolf = 12, Chef = 13, Judge = 14, Hermit = 15, Saboteur = 16,
        Carpenter = 17, Merchant = 18
    }

    /// <summary>
    /// For the enums with a NoOpinion member, that member is value 0 and so is their default.
    /// </summary>
    public enum CanMoveDecision { NoOpinion, Allow, Deny }
    public enum VictoryDecision { NoOpinion, Continue, Village, Wolves }
    public enum ProposalStatus { Empty, PendingHost, Voting, Accepted, Rejected }
    public enum ModConfigFieldType { Bool, Int, Float, Choice }

    public enum HookPhase { Before, After }
}
