/*
 * Holds the plugin's identifier, display name and version as compile-time string constants.
 */
namespace LycansMod.Saboteur
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.Saboteur";
        public const string PLUGIN_NAME = "LycansMod.Saboteur";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
