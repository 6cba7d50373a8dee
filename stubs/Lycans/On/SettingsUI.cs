// Stand-in for the On.SettingsUI hook events that MonoMod's HookGen makes from the game's SettingsUI:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class SettingsUI
    {
        public delegate void orig_Start(global::SettingsUI self);
        public delegate void hook_Start(orig_Start orig, global::SettingsUI self);
        public static event hook_Start Start;
        internal static void Run_Start(global::SettingsUI self, orig_Start orig)
        {
            foreach (hook_Start hook in HookChain.Of(Start)) { orig_Start inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }
    }
}
