using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// BepInEx's part: finds the plug-in assemblies beside the host, creates each [BepInPlugin] class
    /// on its own GameObject (so its Awake runs) and fills Chainloader.PluginInfos; then the game's
    /// part: a running session of the stand-in game with a few players, the local one first.
    /// </summary>
    public static class PluginHost
    {
        public static readonly string[] DefaultPlayers = { "Alice", "Bruno", "Chloé", "David", "Emma", "Félix" };

        /// <summary>Every plug-in class in the assemblies of this folder, by GUID (BepInEx's order).</summary>
        public static List<Type> FindPlugins(string folder)
        {
            var plugins = new List<Type>();
            foreach (string file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(file); }
                catch (BadImageFormatException) { continue; }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (FileNotFoundException) { continue; }
                plugins.AddRange(types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                    && t.GetCustomAttribute<BepInPlugin>() != null));
            }
            return plugins.OrderBy(t => t.GetCustomAttribute<BepInPlugin>().GUID, StringComparer.Ordinal).ToList();
        }

        /// <summary>Loads the plug-ins (Awake runs), then starts the session.</summary>
        public static void Start(string folder = null, string[] players = null)
        {
            foreach (Type type in FindPlugins(folder ?? AppContext.BaseDirectory)) Load(type);
            LycansGame.Start(players ?? DefaultPlayers);
            Engine.Frame();
        }

        public static BaseUnityPlugin Load(Type type)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded) && loaded.Instance != null) return loaded.Instance;
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            var go = new GameObject(metadata.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            try
            {
                return (BaseUnityPlugin)go.AddComponent(type);
            }
            catch (Exception e)
            {
                Console.WriteLine("[Error  :   BepInEx] " + metadata.Name + " : " + (e.InnerException ?? e));
                return null;
            }
        }
    }
}
