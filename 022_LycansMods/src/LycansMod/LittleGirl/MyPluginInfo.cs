/*
 * Holds compile-time constants for the plugin's identifier, display name and version string.
 */
namespace LycansMod.LittleGirl
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID    = "LycansMod.LittleGirl";
        public const string PLUGIN_NAME    = "LycansMod.LittleGirl";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
