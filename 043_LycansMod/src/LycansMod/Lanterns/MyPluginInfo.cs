/*
 * Holds constant identity strings for the lantern plugin: a GUID, a display name and a version.
 */
namespace LycansMod.Lanterns
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.Lanterns";
        public const string PLUGIN_NAME = "LycansMod.Lanterns";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
