/*
 * Lists the game's roles with implicit values in declaration order, Villager 0 through Beast 20,
 * with None at 10.
 */
namespace LycansMods.Shared
{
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
