// Stand-in for the On.Door hook events that MonoMod's HookGen makes from the game's Door:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class Door
    {
        public delegate void orig_Rpc_Interact(global::Door self, PlayerRef player);
        public delegate void hook_Rpc_Interact(orig_Rpc_Interact orig, global::Door self, PlayerRef player);
        public static event hook_Rpc_Interact Rpc_Interact;
        internal static void Run_Rpc_Interact(global::Door self, PlayerRef player, orig_Rpc_Interact orig)
        {
            foreach (hook_Rpc_Interact hook in HookChain.Of(Rpc_Interact)) { orig_Rpc_Interact inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, player);
        }
    }
}
