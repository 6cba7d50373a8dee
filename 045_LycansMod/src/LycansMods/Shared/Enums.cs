/*
 * Value sets shared across the mods, covering decisions, roles, hook timing, config field kinds
 * and proposal states.
 */
namespace LycansMods.Shared
{
    /// <summary>
    /// NoOpinion is 0, so an unset field reads as no opinion.
    /// </summary>
    public enum CanMoveDecision
    {
        NoOpinion = 0,
        Allow = 1,
        Deny = 2
    }

    public enum ExtendedRole
    {
        Villager = 0,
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
        /// Values count up implicitly from Villager = 0, so None is 10, and inserting a member
        /// earlier shifts it.
        /// </summary>
        None,
        Maire,
        BigWolf,
        Chef,
        Judge,
        Hermit,
        Saboteur,
        Carpenter,
        Merchant,
        Necromancer,
        Beast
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
        /// <summary>
        /// Empty is the default of an uninitialised status.
        /// </summary>
        Empty = 0,
        PendingHost,
        Voting,
        Accepted,
        Rejected
    }

    public enum VictoryDecision
    {
        NoOpinion = 0,
        Continue,
        Village,
        Wolves
    }
}
