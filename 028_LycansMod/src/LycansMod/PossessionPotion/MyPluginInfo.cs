/*
 * Compile-time identifier, display name and version constants for the possession plugin assembly.
 */
namespace LycansMod.PossessionPotion
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.PossessionPotion";

        public const string PLUGIN_NAME = "LycansMod.PossessionPotion";

        public const string PLUGIN_VERSION = "1.0.0";
    }
}
