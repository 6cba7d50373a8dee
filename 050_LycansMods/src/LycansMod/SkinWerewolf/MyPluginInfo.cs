/*
 * Holds the identifying constants for the SkinWerewolf plugin as compile-time strings.
 */
namespace LycansMod.SkinWerewolf;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.SkinWerewolf";
    public const string PLUGIN_NAME = "LycansMod.SkinWerewolf";
    public const string PLUGIN_VERSION = "1.0.0";
}
