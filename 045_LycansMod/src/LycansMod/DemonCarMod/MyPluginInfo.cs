 /*
  * Fixed identifier, display name and version strings for the plugin.
  */
 namespace LycansMod.DemonCarMod {
     public static class MyPluginInfo {
         public const string PLUGIN_GUID = "LycansMod.DemonCar";
         public const string PLUGIN_NAME = "LycansMod.DemonCar";
         public const string PLUGIN_VERSION = "1.0.0";
     }
 }
