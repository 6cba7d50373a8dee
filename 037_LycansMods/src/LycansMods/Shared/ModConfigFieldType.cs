namespace LycansMods.Shared
{
	/// <summary>
	/// The value kinds a config field can take: bool, int, float or choice.
	/// </summary>
	public enum ModConfigFieldType
	{
		Bool,
		Int,
		Float,
		Choice
	}
}
