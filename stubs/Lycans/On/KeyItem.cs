// Stand-in for the On.KeyItem hook events that MonoMod's HookGen makes from the game's KeyItem:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class KeyItem
    {
        public delegate void orig_ItemTriggered(global::KeyItem self);
        public delegate void hook_ItemTriggered(orig_ItemTriggered orig, global::KeyItem self);
        public static event hook_ItemTriggered ItemTriggered;
        internal static void Run_ItemTriggered(global::KeyItem self, orig_ItemTriggered orig)
        {
            foreach (hook_ItemTriggered hook in HookChain.Of(ItemTriggered)) { orig_ItemTriggered inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }
    }
}
