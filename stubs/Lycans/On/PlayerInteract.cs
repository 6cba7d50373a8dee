// Stand-in for the On.PlayerInteract hook events that MonoMod's HookGen makes from the game's PlayerInteract:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class PlayerInteract
    {
        public delegate void orig_Update(global::PlayerInteract self);
        public delegate void hook_Update(orig_Update orig, global::PlayerInteract self);
        public static event hook_Update Update;
        internal static void Run_Update(global::PlayerInteract self, orig_Update orig)
        {
            foreach (hook_Update hook in HookChain.Of(Update)) { orig_Update inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }
    }
}
