/*
 * Shared enum types read by several mods: decision values, extended roles, hook phases, config
 * field kinds and proposal states.
 */
namespace LycansMods.Shared {
    public enum CanMoveDecision {
        NoOpinion,
        Allow,
        Deny
    }

    /// <summary>
    /// Values follow declaration order, so Villager is 0, the default value.
    /// </summary>
    public enum ExtendedRole {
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
        Chef
    }

    public enum HookPhase {
        Before,
        After
    }

    public enum ModConfigFieldType {
        Bool,
        Int,
        Float,
        Choice
    }

    public enum ProposalStatus {
        Empty,
        PendingHost,
        Voting,
        Accepted,
        Rejected
    }
}
