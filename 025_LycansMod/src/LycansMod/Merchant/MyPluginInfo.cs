/*
 * Holds the plugin's identifier, display name and version as compile-time string constants.
 */
namespace LycansMod.Merchant;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.Merchant";
    public const string PLUGIN_NAME = "LycansMod.Merchant";
    public const string PLUGIN_VERSION = "1.0.0";
}
