/*
 * Declares shared enums for move and victory decisions, hook phases, config field types, proposal
 * states and roles; both decision enums put NoOpinion at 0, so an unset value reads as NoOpinion.
 */
namespace LycansMods.Shared
{
    public enum CanMoveDecision
    {
        NoOpinion = 0,
        Allow = 1,
        Deny = 2,
    }

}
namespace LycansMods.Shared
{
    /// <summary>
    /// The explicit numbers fix each role's value: None is 10, between Rat and Maire, not last.
    /// </summary>
    public enum ExtendedRole
    { Villager=0,Alchemist=1,Hunter=2,Wolf=3,Porcupines=4,Knight=5,Alpha=6,Snake=7,LittleGirl=8,Rat=9,None=10,
      Maire=11, BigWolf=12, Chef=13, Judge=14, Hermit=15, Saboteur=16, Carpenter=17, Merchant=18, Necromancer=19, Beast=20 }
}
namespace LycansMods.Shared
{
    public enum HookPhase
    {
        Before = 0,
        After = 1,
    }

}
namespace LycansMods.Shared
{
    public enum ModConfigFieldType
    {
        Bool,
        Int,
        Float,
        Choice,
    }

}
namespace LycansMods.Shared
{
    /// <summary>
    /// Empty gets 0, so an unset status reads as Empty.
    /// </summary>
    public enum ProposalStatus
    {
        Empty,
        PendingHost,
        Voting,
        Accepted,
        Rejected,
    }

}
namespace LycansMods.Shared
{
    public enum VictoryDecision
    {
        NoOpinion = 0,
        Continue = 1,
        Village = 2,
        Wolves = 3,
    }
}
