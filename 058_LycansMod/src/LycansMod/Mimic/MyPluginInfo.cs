/*
 * Fills the assembly's title, product and version attributes from Plugin's Name and Version
 * constants, and separately defines MyPluginInfo's own identifier constants.
 */
using System.Reflection;
using System.Runtime.InteropServices;

//***********************
// Mod Details
//***********************
[assembly: AssemblyTitle(LycansMod.Mimic.Plugin.Name)]
[assembly: AssemblyDescription("Brocante sa maison de vieux butins…")]
[assembly: AssemblyCompany("lycans")]
[assembly: AssemblyProduct(LycansMod.Mimic.Plugin.Name)]
[assembly: AssemblyVersion(LycansMod.Mimic.Plugin.Version)]
[assembly: AssemblyFileVersion(LycansMod.Mimic.Plugin.Version)]

[assembly: ComVisible(false)]
[assembly: Guid("df34ae7b-62a5-4ff3-8b24-7b0e3f1c59d6")]

#pragma warning disable 0436
namespace LycansMod.Mimic
{
    public static class MyPluginInfo
    {
        /// <summary>
        /// This value differs from Plugin.Guid, which is the id passed to BepInPlugin and
        /// ModRegistry.
        /// </summary>
        public const string PLUGIN_GUID = "LycansMod.Mimic";
        public const string PLUGIN_NAME = "LycansMod.Mimic";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
