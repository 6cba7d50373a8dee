/*
 * Holds the identifier, display name and version constants for the moon plugin.
 */
namespace LycansMod.Moon
{
    /// <summary>
    /// Informations du plugin.
    /// </summary>
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.Moon";
        public const string PLUGIN_NAME = "LycansMod.Moon";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
