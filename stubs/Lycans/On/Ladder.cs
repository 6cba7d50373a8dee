// Stand-in for the On.Ladder hook events that MonoMod's HookGen makes from the game's Ladder:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class Ladder
    {
        public delegate void orig_Rpc_RequestClimb(global::Ladder self, PlayerRef player);
        public delegate void hook_Rpc_RequestClimb(orig_Rpc_RequestClimb orig, global::Ladder self, PlayerRef player);
        public static event hook_Rpc_RequestClimb Rpc_RequestClimb;
        internal static void Run_Rpc_RequestClimb(global::Ladder self, PlayerRef player, orig_Rpc_RequestClimb orig)
        {
            foreach (hook_Rpc_RequestClimb hook in HookChain.Of(Rpc_RequestClimb)) { orig_Rpc_RequestClimb inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, player);
        }
    }
}
