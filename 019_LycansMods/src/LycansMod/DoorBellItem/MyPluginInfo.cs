/*
 * Holds the plugin's identifier, name and version as constants.
 */
namespace LycansMod.DoorBellItem;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.DoorBellItem";

    public const string PLUGIN_NAME = "LycansMod.DoorBellItem";

    public const string PLUGIN_VERSION = "1.0.0";
}
