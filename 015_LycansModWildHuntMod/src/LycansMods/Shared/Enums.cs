/*
 * Declares the value sets shared by the mods: config field kinds, three-way answers to move and
 * victory checks, the role list, proposal states, and whether a hook runs before or after.
 */
namespace LycansMods.Shared {
    public enum ModConfigFieldType
    {
        Bool,
        Int,
        Float,
        Choice
    }
    public enum CanMoveDecision
    {
        NoOpinion,
        Allow,
        Deny
    }
    public enum VictoryDecision
    {
        NoOpinion,
        Continue,
        Village,
        Wolves
    }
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
        /// None sits at 10, not 0, so an unset ExtendedRole is Villager.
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
    public enum ProposalStatus
    {
        Empty,
        PendingHost,
        Voting,
        Accepted,
        Rejected
    }
    public enum HookPhase
    {
        Before,
        After
    }
}
