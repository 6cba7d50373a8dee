/*
 * Holds the plugin's identifier, display name and version as string constants.
 */
namespace LycansMod.Seasons;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.Seasons";
    public const string PLUGIN_NAME = "LycansMod.Seasons";
    public const string PLUGIN_VERSION = "1.0.0";
}
