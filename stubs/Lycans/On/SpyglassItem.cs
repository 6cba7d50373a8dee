// Stand-in for the On.SpyglassItem hook events that MonoMod's HookGen makes from the game's SpyglassItem:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class SpyglassItem
    {
        public delegate void orig_ItemTriggered(global::SpyglassItem self);
        public delegate void hook_ItemTriggered(orig_ItemTriggered orig, global::SpyglassItem self);
        public static event hook_ItemTriggered ItemTriggered;
        internal static void Run_ItemTriggered(global::SpyglassItem self, orig_ItemTriggered orig)
        {
            foreach (hook_ItemTriggered hook in HookChain.Of(ItemTriggered)) { orig_ItemTriggered inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }
    }
}
