/*
 * Compile-time identity strings for the plugin; Plugin declares its own Guid, Name and Version
 * constants separately.
 */
namespace LycansMod.LenteurPotion
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.LenteurPotion";
        public const string PLUGIN_NAME = "LycansMod.LenteurPotion";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
