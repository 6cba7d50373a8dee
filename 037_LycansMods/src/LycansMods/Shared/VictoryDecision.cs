namespace LycansMods.Shared
{
	/// <summary>
	/// Four victory answers. NoOpinion is value 0 and therefore the default.
	/// </summary>
	public enum VictoryDecision
	{
		NoOpinion,
		Continue,
		Village,
		Wolves
	}
}
