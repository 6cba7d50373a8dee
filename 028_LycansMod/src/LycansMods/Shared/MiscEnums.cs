/*
 * Small shared enums; each first member, such as Empty, NoOpinion or Before, is what default
 * yields.
 */
namespace LycansMods.Shared
{
    public enum ProposalStatus { Empty, PendingHost, Voting, Accepted, Rejected }
    public enum VictoryDecision { NoOpinion, Continue, Village, Wolves }
    public enum CanMoveDecision { NoOpinion, Allow, Deny }
    public enum HookPhase { Before, After }
    public enum ModConfigFieldType { Bool, Int, Float, Choice }
}
