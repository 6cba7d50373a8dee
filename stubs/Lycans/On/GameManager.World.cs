// Stand-in for the On.GameManager hook events that MonoMod's HookGen makes from the game's GameManager:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class GameManager
    {
        public delegate void orig_SpawnRandomItems(global::GameManager self);
        public delegate void hook_SpawnRandomItems(orig_SpawnRandomItems orig, global::GameManager self);
        public static event hook_SpawnRandomItems SpawnRandomItems;
        /// <summary>
        /// The internal Run_ methods belong to this stub alone; HookGen's On classes expose only
        /// the delegates and events.
        /// </summary>
        internal static void Run_SpawnRandomItems(global::GameManager self, orig_SpawnRandomItems orig)
        {
            foreach (hook_SpawnRandomItems hook in HookChain.Of(SpawnRandomItems)) { orig_SpawnRandomItems inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_UpdateLoot(global::GameManager self, bool reset);
        public delegate void hook_UpdateLoot(orig_UpdateLoot orig, global::GameManager self, bool reset);
        public static event hook_UpdateLoot UpdateLoot;
        internal static void Run_UpdateLoot(global::GameManager self, bool reset, orig_UpdateLoot orig)
        {
            foreach (hook_UpdateLoot hook in HookChain.Of(UpdateLoot)) { orig_UpdateLoot inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, reset);
        }

        public delegate void orig_GenerateEffects(global::GameManager self);
        public delegate void hook_GenerateEffects(orig_GenerateEffects orig, global::GameManager self);
        public static event hook_GenerateEffects GenerateEffects;
        internal static void Run_GenerateEffects(global::GameManager self, orig_GenerateEffects orig)
        {
            foreach (hook_GenerateEffects hook in HookChain.Of(GenerateEffects)) { orig_GenerateEffects inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_GiveAlchemistPotions(global::GameManager self);
        public delegate void hook_GiveAlchemistPotions(orig_GiveAlchemistPotions orig, global::GameManager self);
        public static event hook_GiveAlchemistPotions GiveAlchemistPotions;
        internal static void Run_GiveAlchemistPotions(global::GameManager self, orig_GiveAlchemistPotions orig)
        {
            foreach (hook_GiveAlchemistPotions hook in HookChain.Of(GiveAlchemistPotions)) { orig_GiveAlchemistPotions inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_Rpc_AlchemistEffects(NetworkRunner runner, int[] effectIds);
        public delegate void hook_Rpc_AlchemistEffects(orig_Rpc_AlchemistEffects orig, NetworkRunner runner, int[] effectIds);
        public static event hook_Rpc_AlchemistEffects Rpc_AlchemistEffects;
        internal static void Run_Rpc_AlchemistEffects(NetworkRunner runner, int[] effectIds, orig_Rpc_AlchemistEffects orig)
        {
            foreach (hook_Rpc_AlchemistEffects hook in HookChain.Of(Rpc_AlchemistEffects)) { orig_Rpc_AlchemistEffects inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(runner, effectIds);
        }
    }
}
