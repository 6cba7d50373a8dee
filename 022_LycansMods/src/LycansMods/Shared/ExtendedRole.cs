/*
 * Numbers each extended role; Villager is 0 and so the enum's default, and Plugin only picks
 * Villager players for LittleGirl.
 */
namespace LycansMods.Shared
{
    public enum ExtendedRole
    {
        Villager = 0,
        Alchemist = 1,
        Hunter = 2,
        Wolf = 3,
        Porcupines = 4,
        Knight = 5,
        Alpha = 6,
        Snake = 7,
        LittleGirl = 8,
        Rat = 9,
        None = 10,
        Maire = 11,
        BigWolf = 12,
        Chef = 13,
    }
}
