/*
 * Compile-time plugin identity constants: its GUID, name and version.
 */
namespace LycansMod.EchangePotion;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.EchangePotion";
    public const string PLUGIN_NAME = "LycansMod.EchangePotion";
    public const string PLUGIN_VERSION = "1.0.0";
}
