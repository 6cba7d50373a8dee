/*
 * Shared enums for mods: three-way decisions on movement and victory, the extended role list, hook
 * timing before or after an action, config field kinds and proposal status values.
 */
namespace LycansMods.Shared
{
    public enum CanMoveDecision
    {
        /// <summary>
        /// NoOpinion is 0, so it is the default value of an unset field.
        /// </summary>
        NoOpinion,
        Allow,
        Deny
    }

    /// <summary>
    /// Values are implicit, 0 (Villager) through 18 (Merchant), with None at 10; inserting or
    /// reordering entries changes every stored or sent integer.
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
        Merchant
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
