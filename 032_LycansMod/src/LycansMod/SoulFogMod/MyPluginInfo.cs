/*
 * Constant GUID, name and version strings that identify the soul fog plugin, readable without an
 * instance.
 */
using BepInEx;
namespace LycansMod.SoulFogMod
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.SoulFog";
        public const string PLUGIN_NAME = "LycansMod.SoulFog";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
