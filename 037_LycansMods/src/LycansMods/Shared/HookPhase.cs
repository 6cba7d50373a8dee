namespace LycansMods.Shared
{
	/// <summary>
	/// Two hook phases. Before has value 0, so it is the default.
	/// </summary>
	public enum HookPhase
	{
		Before,
		After
	}
}
