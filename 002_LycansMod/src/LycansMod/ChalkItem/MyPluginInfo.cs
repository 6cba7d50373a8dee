/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace LycansMod.ChalkItem
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.ChalkItem";
        public const string PLUGIN_NAME = "LycansMod.ChalkItem";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
