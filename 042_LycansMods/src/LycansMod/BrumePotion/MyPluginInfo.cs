/*
 * Holds constant plugin identity strings: identifier, display name and version number.
 */
namespace LycansMod.BrumePotion;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.BrumePotion";
    public const string PLUGIN_NAME = "LycansMod.BrumePotion";
    public const string PLUGIN_VERSION = "1.0.0";
}
