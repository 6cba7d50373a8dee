namespace LycansMod.SkinKaida
{
    /// <summary>
    /// These values differ from the Guid, Name and Version on Plugin, which BepInEx uses.
    /// </summary>
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.SkinKaida";
        public const string PLUGIN_NAME = "LycansMod.SkinKaida";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
