namespace LycansMods.Shared
{
	/// <summary>
	/// Proposal states. Empty has value 0, so a default-initialized status is Empty.
	/// </summary>
	public enum ProposalStatus
	{
		Empty,
		PendingHost,
		Voting,
		Accepted,
		Rejected
	}
}
