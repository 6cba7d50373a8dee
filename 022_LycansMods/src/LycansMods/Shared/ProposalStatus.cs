/*
 * Five states numbered 0 to 4: Empty, PendingHost, Voting, Accepted and Rejected.
 */
namespace LycansMods.Shared
{
    public enum ProposalStatus
    {
        Empty = 0,
        PendingHost = 1,
        Voting = 2,
        Accepted = 3,
        Rejected = 4,
    }
}
