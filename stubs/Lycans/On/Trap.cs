// Stand-in for the On.Trap hook events that MonoMod's HookGen makes from the game's Trap:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class Trap
    {
        public delegate void orig_OnTriggerEnter(global::Trap self, Collider other);
        public delegate void hook_OnTriggerEnter(orig_OnTriggerEnter orig, global::Trap self, Collider other);
        public static event hook_OnTriggerEnter OnTriggerEnter;
        internal static void Run_OnTriggerEnter(global::Trap self, Collider other, orig_OnTriggerEnter orig)
        {
            foreach (hook_OnTriggerEnter hook in HookChain.Of(OnTriggerEnter)) { orig_OnTriggerEnter inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, other);
        }
    }
}
