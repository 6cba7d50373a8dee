/*
 * Shared enumerations: three-valued or four-valued decisions with a NoOpinion default, hook
 * timing, config field kinds, proposal states and an extended role list.
 */
namespace LycansMods.Shared
{
    /// <summary>
    /// NoOpinion is the first member, so it is the default value; VictoryDecision follows the same
    /// pattern.
    /// </summary>
    public enum CanMoveDecision
    {
        NoOpinion,
        Allow,
        Deny
    }

    /// <summary>
    /// Members take implicit values from 0 in order, so None is 10, and inserting a member
    /// renumbers every later one.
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
        Empty,
        PendingHost,
        Voting,
        Accepted,
        Rejected
    }

    public enum VictoryDecision
    {
        NoOpinion,
        Continue,
        Village,
        Wolves
    }
}
