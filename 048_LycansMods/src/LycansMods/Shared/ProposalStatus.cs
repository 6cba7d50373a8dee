/*
 * States a proposal moves through; Empty is the default zero value.
 */
namespace LycansMods.Shared
{
    public enum ProposalStatus { Empty, PendingHost, Voting, Accepted, Rejected }
}
