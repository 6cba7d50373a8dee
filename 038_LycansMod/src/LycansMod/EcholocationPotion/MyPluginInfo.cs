/*
 * Plugin identity constants; the BepInPlugin attribute uses Plugin's own Guid, Name and Version
 * instead.
 */
namespace LycansMod.EcholocationPotion
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.EcholocationPotion";
        public const string PLUGIN_NAME = "LycansMod.EcholocationPotion";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
