// Stand-in for the On.GameManager hook events that MonoMod's HookGen makes from the game's GameManager:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class GameManager
    {
        public delegate void orig_Awake(global::GameManager self);
        public delegate void hook_Awake(orig_Awake orig, global::GameManager self);
        public static event hook_Awake Awake;
        internal static void Run_Awake(global::GameManager self, orig_Awake orig)
        {
            foreach (hook_Awake hook in HookChain.Of(Awake)) { orig_Awake inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_Spawned(global::GameManager self);
        public delegate void hook_Spawned(orig_Spawned orig, global::GameManager self);
        public static event hook_Spawned Spawned;
        internal static void Run_Spawned(global::GameManager self, orig_Spawned orig)
        {
            foreach (hook_Spawned hook in HookChain.Of(Spawned)) { orig_Spawned inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_CheckForEndGame(global::GameManager self);
        public delegate void hook_CheckForEndGame(orig_CheckForEndGame orig, global::GameManager self);
        public static event hook_CheckForEndGame CheckForEndGame;
        internal static void Run_CheckForEndGame(global::GameManager self, orig_CheckForEndGame orig)
        {
            foreach (hook_CheckForEndGame hook in HookChain.Of(CheckForEndGame)) { orig_CheckForEndGame inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_EndVote(global::GameManager self);
        public delegate void hook_EndVote(orig_EndVote orig, global::GameManager self);
        public static event hook_EndVote EndVote;
        internal static void Run_EndVote(global::GameManager self, orig_EndVote orig)
        {
            foreach (hook_EndVote hook in HookChain.Of(EndVote)) { orig_EndVote inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_TeleportAllPlayers(global::GameManager self);
        public delegate void hook_TeleportAllPlayers(orig_TeleportAllPlayers orig, global::GameManager self);
        public static event hook_TeleportAllPlayers TeleportAllPlayers;
        internal static void Run_TeleportAllPlayers(global::GameManager self, orig_TeleportAllPlayers orig)
        {
            foreach (hook_TeleportAllPlayers hook in HookChain.Of(TeleportAllPlayers)) { orig_TeleportAllPlayers inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_OnScoreChanged(Changed<global::GameManager> changed);
        public delegate void hook_OnScoreChanged(orig_OnScoreChanged orig, Changed<global::GameManager> changed);
        public static event hook_OnScoreChanged OnScoreChanged;
        internal static void Run_OnScoreChanged(Changed<global::GameManager> changed, orig_OnScoreChanged orig)
        {
            foreach (hook_OnScoreChanged hook in HookChain.Of(OnScoreChanged)) { orig_OnScoreChanged inner = orig; orig = a0 => hook(inner, a0); }
            orig(changed);
        }

        public delegate void orig_Rpc_EndGame(NetworkRunner runner, bool wolfWin);
        public delegate void hook_Rpc_EndGame(orig_Rpc_EndGame orig, NetworkRunner runner, bool wolfWin);
        public static event hook_Rpc_EndGame Rpc_EndGame;
        internal static void Run_Rpc_EndGame(NetworkRunner runner, bool wolfWin, orig_Rpc_EndGame orig)
        {
            foreach (hook_Rpc_EndGame hook in HookChain.Of(Rpc_EndGame)) { orig_Rpc_EndGame inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(runner, wolfWin);
        }

        public delegate void orig_Rpc_EndGameBattleRoyale(NetworkRunner runner);
        public delegate void hook_Rpc_EndGameBattleRoyale(orig_Rpc_EndGameBattleRoyale orig, NetworkRunner runner);
        public static event hook_Rpc_EndGameBattleRoyale Rpc_EndGameBattleRoyale;
        internal static void Run_Rpc_EndGameBattleRoyale(NetworkRunner runner, orig_Rpc_EndGameBattleRoyale orig)
        {
            foreach (hook_Rpc_EndGameBattleRoyale hook in HookChain.Of(Rpc_EndGameBattleRoyale)) { orig_Rpc_EndGameBattleRoyale inner = orig; orig = a0 => hook(inner, a0); }
            orig(runner);
        }
    }
}
