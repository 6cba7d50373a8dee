/*
 * Shared enums: the extended role list that CanAccess compares by name, the config field kinds,
 * and the statuses a proposal can take.
 */
namespace LycansMods.Shared
{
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
}
