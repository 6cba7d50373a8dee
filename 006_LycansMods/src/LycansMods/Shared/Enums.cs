/*
 * Shared enums for movement and victory verdicts, extended roles, hook phases, config field types
 * and proposal states.
 */
namespace LycansMods.Shared
{
    public enum CanMoveDecision
    {
        NoOpinion = 0,
        Allow = 1,
        Deny = 2
    }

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
        /// When a hunter's heir is chosen, None is treated like Villager: both mean no special
        /// role.
        /// </summary>
        None = 10,
        Maire = 11,
        BigWolf = 12,
        Chef = 13
    }

    public enum HookPhase
    {
        Before = 0,
        After = 1
    }

    public enum ModConfigFieldType
    {
        Bool = 0,
        Int = 1,
        Float = 2,
        Choice = 3
    }

    public enum ProposalStatus
    {
        Empty = 0,
        PendingHost = 1,
        Voting = 2,
        Accepted = 3,
        Rejected = 4
    }

    /// <summary>
    /// Values index the boxed array in VictoryRules, so they must stay 0 to 3.
    /// </summary>
    public enum VictoryDecision
    {
        NoOpinion = 0,
        Continue = 1,
        Village = 2,
        Wolves = 3
    }
}
