/*
 * Declares enums shared across the mods for decisions, roles, hook phases, config field types and
 * proposal states.
 */
namespace LycansMods.Shared
{
    public enum CanMoveDecision
    {
        NoOpinion = 0,
        Allow = 1,
        Deny = 2
    }

    /// <summary>
    /// Slots store this as an int, so reordering members changes what synced values mean. Plugin
    /// uses Villager as no secondary and None as no slot.
    /// </summary>
    public enum ExtendedRole
    {
        Villager, Alchemist, Hunter, Wolf, Porcupines,
        Knight, Alpha, Snake, LittleGirl, Rat, None,
        Maire, BigWolf, Chef, Judge, Hermit, Saboteur, Carpenter,
        Merchant, Necromancer, Beast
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
        NoOpinion = 0,
        Continue = 1,
        Village = 2,
        Wolves = 3
    }
}
