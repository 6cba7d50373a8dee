// Stand-in for the On.Lantern hook events that MonoMod's HookGen makes from the game's Lantern:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class Lantern
    {
        public delegate void orig_Switch(global::Lantern self, bool on);
        public delegate void hook_Switch(orig_Switch orig, global::Lantern self, bool on);
        public static event hook_Switch Switch;
        internal static void Run_Switch(global::Lantern self, bool on, orig_Switch orig)
        {
            foreach (hook_Switch hook in HookChain.Of(Switch)) { orig_Switch inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, on);
        }
    }
}
