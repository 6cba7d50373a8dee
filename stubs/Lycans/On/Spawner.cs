// Stand-in for the On.Spawner hook events that MonoMod's HookGen makes from the game's Spawner:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class Spawner
    {
        public delegate void orig_OnShutdown(global::Spawner self, NetworkRunner runner, ShutdownReason reason);
        public delegate void hook_OnShutdown(orig_OnShutdown orig, global::Spawner self, NetworkRunner runner, ShutdownReason reason);
        public static event hook_OnShutdown OnShutdown;
        internal static void Run_OnShutdown(global::Spawner self, NetworkRunner runner, ShutdownReason reason, orig_OnShutdown orig)
        {
            foreach (hook_OnShutdown hook in HookChain.Of(OnShutdown)) { orig_OnShutdown inner = orig; orig = (a0, a1, a2) => hook(inner, a0, a1, a2); }
            orig(self, runner, reason);
        }
    }
}
