using System.Reflection;
using LycansMod.CrystalItem;

[assembly: AssemblyTitle(MyPluginInfo.PLUGIN_NAME)]
[assembly: AssemblyFileVersion(MyPluginInfo.PLUGIN_VERSION)]
[assembly: AssemblyVersion("1.0.0.0")]
