/*
 * Role identifiers fixed at 0–20. Since Villager is 0, an uninitialized ExtendedRole reads as
 * Villager, not None, which is 10.
 */
#nullable enable
namespace LycansMods.Shared;

public enum ExtendedRole
{
    Villager      = 0,
    Alchemist     = 1,
    Hunter        = 2,
    Wolf          = 3,
    Porcupines    = 4,
    Knight        = 5,
    Alpha         = 6,
    Snake         = 7,
    LittleGirl    = 8,
    Rat           = 9,
    None          = 10,
    Maire         = 11,
    BigWolf       = 12,
    Chef          = 13,
    Judge         = 14,
    Hermit        = 15,
    Saboteur      = 16,
    Carpenter     = 17,
    Merchant      = 18,
    Necromancer   = 19,
    Beast         = 20,
}
