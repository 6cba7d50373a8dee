/*
 * Kinds of configuration field; Bool is zero, so an unset field reads Bool.
 */
namespace LycansMods.Shared
{
    public enum ModConfigFieldType
    {
        Bool = 0,
        Int = 1,
        Float = 2,
        Choice = 3,
    }
}
