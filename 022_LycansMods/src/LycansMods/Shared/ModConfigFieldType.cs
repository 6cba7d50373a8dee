/*
 * Four field kinds, numbered 0 to 3: Bool, Int, Float and Choice.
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
