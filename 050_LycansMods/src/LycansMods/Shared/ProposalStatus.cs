namespace LycansMods.Shared;

/// <summary>Lifecycle of a mod proposal.</summary>
public enum ProposalStatus
{
    /// <summary>
    /// Zero, so a default value is an empty slot.
    /// </summary>
    Empty = 0,
    PendingHost = 1,
    Voting = 2,
    Accepted = 3,
    Rejected = 4,
}
