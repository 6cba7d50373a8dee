// Stand-in for the On.TrapItem hook events that MonoMod's HookGen makes from the game's TrapItem:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class TrapItem
    {
        public delegate void orig_ItemTriggered(global::TrapItem self);
        public delegate void hook_ItemTriggered(orig_ItemTriggered orig, global::TrapItem self);
        public static event hook_ItemTriggered ItemTriggered;
        internal static void Run_ItemTriggered(global::TrapItem self, orig_ItemTriggered orig)
        {
            foreach (hook_ItemTriggered hook in HookChain.Of(ItemTriggered)) { orig_ItemTriggered inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }
    }
}
