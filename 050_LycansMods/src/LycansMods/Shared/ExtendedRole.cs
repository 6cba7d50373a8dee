/*
 * Names the shared role identifiers; only Villager has an explicit value, so later members number
 * by position, e.g. None is 10.
 */
namespace LycansMods.Shared;

/// <summary>
/// Role identifiers shared between mods.
/// </summary>
public enum ExtendedRole
{
    Villager = 0,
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
    Beast,
}
