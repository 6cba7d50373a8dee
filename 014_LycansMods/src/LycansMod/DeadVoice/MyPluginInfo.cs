/*
 * Holds the constant identifier, display name and version strings for the DeadVoice plugin.
 */
namespace LycansMod.DeadVoice;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.DeadVoice";
    public const string PLUGIN_NAME = "LycansMod.DeadVoice";
    public const string PLUGIN_VERSION = "1.0.0";
}
