/*
 * Holds constant identifier, display name and version strings for this plugin.
 */
using BepInEx;

namespace LycansMod.CustomCode
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.CustomCode";
        public const string PLUGIN_NAME = "LycansMod.CustomCode";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
