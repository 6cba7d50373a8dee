// Stand-in for the On.Loot hook events that MonoMod's HookGen makes from the game's Loot:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class Loot
    {
        public delegate void orig_Rpc_Collect(global::Loot self, PlayerRef actor);
        public delegate void hook_Rpc_Collect(orig_Rpc_Collect orig, global::Loot self, PlayerRef actor);
        public static event hook_Rpc_Collect Rpc_Collect;
        internal static void Run_Rpc_Collect(global::Loot self, PlayerRef actor, orig_Rpc_Collect orig)
        {
            foreach (hook_Rpc_Collect hook in HookChain.Of(Rpc_Collect)) { orig_Rpc_Collect inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, actor);
        }
    }
}
