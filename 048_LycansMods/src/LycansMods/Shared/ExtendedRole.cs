/*
 * Role identifiers with implicit values counting from Villager at 0, so None is 10.
 */
namespace LycansMods.Shared
{
    public enum ExtendedRole
    {
        Villager, Alchemist, Hunter, Wolf, Porcupines, Knight,
        Alpha, Snake, LittleGirl, Rat, None,
        Maire, BigWolf, Chef, Judge, Hermit, Saboteur, Carpenter,
        Merchant
    }
}
