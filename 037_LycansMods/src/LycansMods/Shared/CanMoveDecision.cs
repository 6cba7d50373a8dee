namespace LycansMods.Shared
{
	/// <summary>
	/// Three movement answers. NoOpinion has value 0, so it is the default.
	/// </summary>
	public enum CanMoveDecision
	{
		NoOpinion,
		Allow,
		Deny
	}
}
