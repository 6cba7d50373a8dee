/*
 * Holds compile-time constant strings for this plugin's identifier, display name and version.
 */
namespace LycansMod.FreezeTime;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.FreezeTime";
    public const string PLUGIN_NAME = "LycansMod.FreezeTime";
    public const string PLUGIN_VERSION = "1.0.0";
}
