/*
 * Declares shared enumerations with fixed integer values, covering movement and victory decisions,
 * roles, hook phases, config field kinds and proposal states. The Mimic plugin's movement rule
 * returns only NoOpinion or Deny.
 */
namespace LycansMods.Shared
{
    /// <summary>
    /// Mimic returns Deny for the held player index, and NoOpinion otherwise or when its state is
    /// invalid.
    /// </summary>
    public enum CanMoveDecision
    {
        NoOpinion = 0,
        Allow = 1,
        Deny = 2,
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
        /// None is 10, not 0, so a default value reads as Villager.
        /// </summary>
        None = 10,
        Maire = 11,
        BigWolf = 12,
        Chef = 13,
        Judge = 14,
        Hermit = 15,
        Saboteur = 16,
        Carpenter = 17,
        Merchant = 18,
        Necromancer = 19,
        Beast = 20,
    }

    public enum HookPhase
    {
        Before = 0,
        After = 1,
    }

    public enum ModConfigFieldType
    {
        Bool = 0,
        Int = 1,
        Float = 2,
        Choice = 3,
    }

    public enum ProposalStatus
    {
        Empty = 0,
        PendingHost = 1,
        Voting = 2,
        Accepted = 3,
        Rejected = 4,
    }

    public enum VictoryDecision
    {
        NoOpinion = 0,
        Continue = 1,
        Village = 2,
        Wolves = 3,
    }
}
