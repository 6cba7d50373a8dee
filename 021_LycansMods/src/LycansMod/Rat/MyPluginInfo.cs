/*
 * Exposes the plugin's identifier, display name and version as compile-time string constants.
 */
namespace LycansMod.Rat
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.Rat";
        public const string PLUGIN_NAME = "LycansMod.Rat";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
