// Stand-in for BepInEx: the plug-in base class and attributes, config files bound and saved as .cfg
// files under Paths.ConfigPath, log sources written to the console, and the loaded plug-in table.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : new System.Version(1, 0);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static partial class Paths
    {
        public static string GameRootPath => Engine.GameRoot;
        public static string BepInExRootPath => System.IO.Path.Combine(Engine.GameRoot, "BepInEx");
        public static string ConfigPath => System.IO.Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => System.IO.Path.Combine(BepInExRootPath, "plugins");
        public static string BepInExConfigPath => System.IO.Path.Combine(ConfigPath, "BepInEx.cfg");
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)GetCustomAttribute(GetType());
            if (metadata == null) throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute.");
            Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info);
            Info = info ?? new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            // The config file is saved at once (saveOnInit true) in this stub, whereas BepInEx
            // passes false here, so no file is written until the plug-in binds or saves a setting.
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        private static Attribute GetCustomAttribute(Type type) => Attribute.GetCustomAttribute(type, typeof(BepInPlugin));

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID, filled as the host loads them.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed partial class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        /// <summary>
        /// This stub writes "[Info : Source] data" with no padding, unlike BepInEx, which pads the
        /// level to seven characters and the source name to ten.
        /// </summary>
        public override string ToString() => "[" + Level + " : " + Source.SourceName + "] " + Data;
    }

    public interface ILogSource { string SourceName { get; } event EventHandler<LogEventArgs> LogEvent; }
    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public static partial class Logger
    {
        /// <summary>Where every log source's lines go; the console listener is there from the start.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleListener() };
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Dispatch(object sender, LogEventArgs e)
        {
            foreach (ILogListener listener in new List<ILogListener>(Listeners)) listener.LogEvent(sender, e);
        }

        private sealed partial class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        }
    }

    public partial class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Dispatch(this, args);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
