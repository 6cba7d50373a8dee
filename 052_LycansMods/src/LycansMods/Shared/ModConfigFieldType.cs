/*
 * Field kinds numbered 0–3; an unset value reads as Bool.
 */
#nullable enable
namespace LycansMods.Shared;

public enum ModConfigFieldType
{
    Bool = 0,
    Int = 1,
    Float = 2,
    Choice = 3,
}
