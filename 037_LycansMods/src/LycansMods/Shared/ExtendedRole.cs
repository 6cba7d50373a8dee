namespace LycansMods.Shared
{
	/// <summary>
	/// Role identifiers, numbered in declaration order: Villager is 0 and None is 10.
	/// </summary>
	public enum ExtendedRole
	{
		Villager,
		Alchemist,
		Hunter,
		Wolf,
		Porcupines,
		Knight,
		Alpha,
		Snake,
		LittleGirl,
		Rat,
		None,
		Maire,
		BigWolf,
		Chef,
		Judge,
		Hermit,
		Saboteur,
		Carpenter,
		Merchant,
		Necromancer,
		Beast
	}
}
