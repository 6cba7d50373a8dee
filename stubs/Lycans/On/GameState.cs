// Stand-in for the On.GameState hook events that MonoMod's HookGen makes from the game's GameState:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class GameState
    {
        public delegate void orig_Spawned(global::GameState self);
        public delegate void hook_Spawned(orig_Spawned orig, global::GameState self);
        public static event hook_Spawned Spawned;
        /// <summary>
        /// Hooks run only through this call; HookGen instead detours GameState.Spawned, so any call
        /// runs them.
        /// </summary>
        internal static void Run_Spawned(global::GameState self, orig_Spawned orig)
        {
            foreach (hook_Spawned hook in HookChain.Of(Spawned)) { orig_Spawned inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_Server_SetState(global::GameState self, global::GameState.EGameState state);
        public delegate void hook_Server_SetState(orig_Server_SetState orig, global::GameState self, global::GameState.EGameState state);
        public static event hook_Server_SetState Server_SetState;
        internal static void Run_Server_SetState(global::GameState self, global::GameState.EGameState state, orig_Server_SetState orig)
        {
            foreach (hook_Server_SetState hook in HookChain.Of(Server_SetState)) { orig_Server_SetState inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, state);
        }
    }
}
