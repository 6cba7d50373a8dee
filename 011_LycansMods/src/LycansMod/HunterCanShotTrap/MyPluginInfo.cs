/*
 * Holds constant identifier, display name and version strings for this plugin.
 */
using BepInEx;
using UnityEngine;

namespace LycansMod.HunterCanShotTrap
{
    // MyPluginInfo : métadonnées du plugin.
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.HunterCanShotTrap";
        public const string PLUGIN_NAME = "LycansMod.HunterCanShotTrap";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
