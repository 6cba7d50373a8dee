/*
 * Roles from the game and the mods; the fog plugin keys its per-role night settings by these
 * values.
 */
namespace LycansMods.Shared
{
    /// <summary>Rôles du jeu et des mods.</summary>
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
    }
}
