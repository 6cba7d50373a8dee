/*
 * Holds compile-time string constants for the plugin's id, display name and version.
 */
namespace LycansMod.Roles
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.Roles";
        public const string PLUGIN_NAME = "LycansMod.Roles";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
