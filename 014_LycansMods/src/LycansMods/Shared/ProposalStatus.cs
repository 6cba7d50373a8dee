/*
 * Status values for a proposal; Empty is zero, so an uninitialized field reads Empty.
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
