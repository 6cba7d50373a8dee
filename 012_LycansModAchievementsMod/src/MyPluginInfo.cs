/*
 * Compile-time plugin identity constants; the GUID and display name are identical strings.
 */
namespace LycansMod.AchievementsMod {
    public static class MyPluginInfo {
        public const string PLUGIN_GUID = "LycansMod.Achievements";
        public const string PLUGIN_NAME = "LycansMod.Achievements";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
