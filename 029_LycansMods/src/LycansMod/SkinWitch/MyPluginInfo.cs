/*
 * Holds compile-time constants giving a plugin identifier, name and version string.
 */
namespace LycansMod.SkinWitch
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.SkinWitch";
        public const string PLUGIN_NAME = "LycansMod.SkinWitch";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
