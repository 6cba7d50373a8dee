/*
 * States of a proposal; Empty, listed first, is the default value.
 */
namespace LycansMods.Shared
{
    /// <summary>État d'une proposition.</summary>
    public enum ProposalStatus
    {
        Empty,
        PendingHost,
        Voting,
        Accepted,
        Rejected,
    }
}
