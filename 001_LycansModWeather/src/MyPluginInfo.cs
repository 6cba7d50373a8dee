/*
 * Constants for the plugin: one string serves as both identifier and name, plus a version.
 */
namespace LycansMod.Weather;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.Weather";
    public const string PLUGIN_NAME = "LycansMod.Weather";
    public const string PLUGIN_VERSION = "1.0.0";
}
