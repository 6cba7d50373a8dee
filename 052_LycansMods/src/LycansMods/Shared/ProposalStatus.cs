/*
 * Proposal states; Empty is zero, so an unset status reads Empty.
 */
#nullable enable
namespace LycansMods.Shared;

public enum ProposalStatus
{
    Empty = 0,
    PendingHost = 1,
    Voting = 2,
    Accepted = 3,
    Rejected = 4,
}
