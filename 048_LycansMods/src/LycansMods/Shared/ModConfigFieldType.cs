/*
 * Kinds of config field value: boolean, integer, floating-point or a choice.
 */
namespace LycansMods.Shared
{
    public enum ModConfigFieldType { Bool, Int, Float, Choice }
}
