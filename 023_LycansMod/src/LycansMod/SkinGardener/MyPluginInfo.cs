/*
 * Compile-time identifier, display name and version strings for the plug-in, held as constants.
 */
namespace LycansMod.SkinGardener
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.SkinGardener";
        public const string PLUGIN_NAME = "LycansMod.SkinGardener";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
