/*
 * Compile-time name and version constants that the assembly title and file-version attributes
 * read.
 */
namespace LycansMod.CrystalItem
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.CrystalItem";
        public const string PLUGIN_NAME = "LycansMod.CrystalItem";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
