using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace LycansMods.Shared
{
    /// <summary>
    /// Journal des mods : chaque plug-in donne son ManualLogSource (Log.Use(Logger)) et ses lignes
    /// partent sous son nom. Le framework est un seul assembly partagé : la source est retrouvée
    /// d'après l'assembly appelant.
    /// </summary>
    public static class Log
    {
        private static readonly Dictionary<Assembly, ManualLogSource> Sources = new Dictionary<Assembly, ManualLogSource>();
        private static readonly Dictionary<string, float> LastThrottled = new Dictionary<string, float>();
        private static ManualLogSource _fallback;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Use(ManualLogSource logger)
        {
            Sources[Assembly.GetCallingAssembly()] = logger;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Info(string message) => Source(Assembly.GetCallingAssembly()).LogInfo(message);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string message) => Source(Assembly.GetCallingAssembly()).LogWarning(message);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string message) => Source(Assembly.GetCallingAssembly()).LogError(message);

        /// <summary>Avertissement écrit au plus une fois toutes les <paramref name="seconds"/> secondes par clé.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Throttled(string key, float seconds, string message)
        {
            float now = UnityEngine.Time.unscaledTime;
            if (LastThrottled.TryGetValue(key, out float last) && now - last < seconds) return;
            LastThrottled[key] = now;
            Source(Assembly.GetCallingAssembly()).LogWarning(message);
        }

        /// <summary>Écrit sous le nom du plug-in de cet assembly (pour le framework lui-même).</summary>
        internal static void InfoFor(Assembly plugin, string message) => Source(plugin).LogInfo(message);

        private static ManualLogSource Source(Assembly caller)
        {
            if (Sources.TryGetValue(caller, out ManualLogSource source)) return source;
            return _fallback ?? (_fallback = Logger.CreateLogSource("LycansMods"));
        }
    }
}
