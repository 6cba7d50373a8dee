/*
 * Fixed identifiers for the HideInObject plugin: GUID, name and version.
 */
namespace LycansMod.HideInObject
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.HideInObject";
        public const string PLUGIN_NAME = "LycansMod.HideInObject";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
