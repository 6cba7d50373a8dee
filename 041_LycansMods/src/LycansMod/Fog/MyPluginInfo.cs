/*
 * Constant identity strings; Plugin declares its own separate Guid, Name and Version.
 */
namespace LycansMod.Fog
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.Fog";
        public const string PLUGIN_NAME = "LycansMod.Fog";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
