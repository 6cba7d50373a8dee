// Stand-in for the On.GameUI hook events that MonoMod's HookGen makes from the game's GameUI:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class GameUI
    {
        public delegate void orig_CreateGame(global::GameUI self);
        public delegate void hook_CreateGame(orig_CreateGame orig, global::GameUI self);
        public static event hook_CreateGame CreateGame;
        /// <summary>
        /// Hooks run only when this is called, rebuilt from the event on each call; HookGen instead
        /// detours the game's method when a hook is added.
        /// </summary>
        internal static void Run_CreateGame(global::GameUI self, orig_CreateGame orig)
        {
            foreach (hook_CreateGame hook in HookChain.Of(CreateGame)) { orig_CreateGame inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_UpdateSpectatedUsername(global::GameUI self, string username, global::PlayerController.PlayerRole playerRole);
        public delegate void hook_UpdateSpectatedUsername(orig_UpdateSpectatedUsername orig, global::GameUI self, string username, global::PlayerController.PlayerRole playerRole);
        public static event hook_UpdateSpectatedUsername UpdateSpectatedUsername;
        internal static void Run_UpdateSpectatedUsername(global::GameUI self, string username, global::PlayerController.PlayerRole playerRole, orig_UpdateSpectatedUsername orig)
        {
            foreach (hook_UpdateSpectatedUsername hook in HookChain.Of(UpdateSpectatedUsername)) { orig_UpdateSpectatedUsername inner = orig; orig = (a0, a1, a2) => hook(inner, a0, a1, a2); }
            orig(self, username, playerRole);
        }
    }
}
