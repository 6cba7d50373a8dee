/*
 * Constant identifier, display name and version strings for the silence totem plugin.
 */
namespace LycansMod.SilenceTotemItem
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.SilenceTotemItem";
        public const string PLUGIN_NAME = "LycansMod.SilenceTotemItem";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
