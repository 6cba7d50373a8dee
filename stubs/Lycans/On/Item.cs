// Stand-in for the On.Item hook events that MonoMod's HookGen makes from the game's Item:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class Item
    {
        public delegate void orig_Rpc_ClaimItem(global::Item self, PlayerRef claimer);
        public delegate void hook_Rpc_ClaimItem(orig_Rpc_ClaimItem orig, global::Item self, PlayerRef claimer);
        public static event hook_Rpc_ClaimItem Rpc_ClaimItem;
        internal static void Run_Rpc_ClaimItem(global::Item self, PlayerRef claimer, orig_Rpc_ClaimItem orig)
        {
            foreach (hook_Rpc_ClaimItem hook in HookChain.Of(Rpc_ClaimItem)) { orig_Rpc_ClaimItem inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, claimer);
        }
    }
}
