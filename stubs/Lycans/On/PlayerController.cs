// Stand-in for the On.PlayerController hook events that MonoMod's HookGen makes from the game's PlayerController:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class PlayerController
    {
        public delegate void orig_Update(global::PlayerController self);
        public delegate void hook_Update(orig_Update orig, global::PlayerController self);
        public static event hook_Update Update;
        /// <summary>
        /// Handlers are read from the event on each call, so one added while this runs takes effect
        /// only on the next call; HookGen instead patches the game's method itself when a hook is
        /// added or removed.
        /// </summary>
        internal static void Run_Update(global::PlayerController self, orig_Update orig)
        {
            foreach (hook_Update hook in HookChain.Of(Update)) { orig_Update inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_FixedUpdateNetwork(global::PlayerController self);
        public delegate void hook_FixedUpdateNetwork(orig_FixedUpdateNetwork orig, global::PlayerController self);
        public static event hook_FixedUpdateNetwork FixedUpdateNetwork;
        internal static void Run_FixedUpdateNetwork(global::PlayerController self, orig_FixedUpdateNetwork orig)
        {
            foreach (hook_FixedUpdateNetwork hook in HookChain.Of(FixedUpdateNetwork)) { orig_FixedUpdateNetwork inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate bool orig_IsCanMove(global::PlayerController self);
        public delegate bool hook_IsCanMove(orig_IsCanMove orig, global::PlayerController self);
        public static event hook_IsCanMove IsCanMove;
        internal static bool Run_IsCanMove(global::PlayerController self, orig_IsCanMove orig)
        {
            foreach (hook_IsCanMove hook in HookChain.Of(IsCanMove)) { orig_IsCanMove inner = orig; orig = a0 => hook(inner, a0); }
            return orig(self);
        }

        public delegate void orig_Interact(global::PlayerController self, bool isPrimary);
        public delegate void hook_Interact(orig_Interact orig, global::PlayerController self, bool isPrimary);
        public static event hook_Interact Interact;
        internal static void Run_Interact(global::PlayerController self, bool isPrimary, orig_Interact orig)
        {
            foreach (hook_Interact hook in HookChain.Of(Interact)) { orig_Interact inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, isPrimary);
        }

        public delegate void orig_UpdateRayCast(global::PlayerController self, GameObject targetObject, float distance);
        public delegate void hook_UpdateRayCast(orig_UpdateRayCast orig, global::PlayerController self, GameObject targetObject, float distance);
        public static event hook_UpdateRayCast UpdateRayCast;
        internal static void Run_UpdateRayCast(global::PlayerController self, GameObject targetObject, float distance, orig_UpdateRayCast orig)
        {
            foreach (hook_UpdateRayCast hook in HookChain.Of(UpdateRayCast)) { orig_UpdateRayCast inner = orig; orig = (a0, a1, a2) => hook(inner, a0, a1, a2); }
            orig(self, targetObject, distance);
        }

        public delegate void orig_ClearRayCast(global::PlayerController self);
        public delegate void hook_ClearRayCast(orig_ClearRayCast orig, global::PlayerController self);
        public static event hook_ClearRayCast ClearRayCast;
        internal static void Run_ClearRayCast(global::PlayerController self, orig_ClearRayCast orig)
        {
            foreach (hook_ClearRayCast hook in HookChain.Of(ClearRayCast)) { orig_ClearRayCast inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate bool orig_CheckPlayerRayCast(global::PlayerController self, global::PlayerController targetPlayer, float distance);
        public delegate bool hook_CheckPlayerRayCast(orig_CheckPlayerRayCast orig, global::PlayerController self, global::PlayerController targetPlayer, float distance);
        public static event hook_CheckPlayerRayCast CheckPlayerRayCast;
        internal static bool Run_CheckPlayerRayCast(global::PlayerController self, global::PlayerController targetPlayer, float distance, orig_CheckPlayerRayCast orig)
        {
            foreach (hook_CheckPlayerRayCast hook in HookChain.Of(CheckPlayerRayCast)) { orig_CheckPlayerRayCast inner = orig; orig = (a0, a1, a2) => hook(inner, a0, a1, a2); }
            return orig(self, targetPlayer, distance);
        }

        public delegate void orig_UseItem(global::PlayerController self);
        public delegate void hook_UseItem(orig_UseItem orig, global::PlayerController self);
        public static event hook_UseItem UseItem;
        internal static void Run_UseItem(global::PlayerController self, orig_UseItem orig)
        {
            foreach (hook_UseItem hook in HookChain.Of(UseItem)) { orig_UseItem inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_Rpc_Kill(global::PlayerController self, PlayerRef killer);
        public delegate void hook_Rpc_Kill(orig_Rpc_Kill orig, global::PlayerController self, PlayerRef killer);
        public static event hook_Rpc_Kill Rpc_Kill;
        internal static void Run_Rpc_Kill(global::PlayerController self, PlayerRef killer, orig_Rpc_Kill orig)
        {
            foreach (hook_Rpc_Kill hook in HookChain.Of(Rpc_Kill)) { orig_Rpc_Kill inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, killer);
        }

        public delegate void orig_Rpc_Damage(global::PlayerController self, PlayerRef attacker);
        public delegate void hook_Rpc_Damage(orig_Rpc_Damage orig, global::PlayerController self, PlayerRef attacker);
        public static event hook_Rpc_Damage Rpc_Damage;
        internal static void Run_Rpc_Damage(global::PlayerController self, PlayerRef attacker, orig_Rpc_Damage orig)
        {
            foreach (hook_Rpc_Damage hook in HookChain.Of(Rpc_Damage)) { orig_Rpc_Damage inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, attacker);
        }

        public delegate void orig_Rpc_VoteForPlayer(global::PlayerController self, PlayerRef voted);
        public delegate void hook_Rpc_VoteForPlayer(orig_Rpc_VoteForPlayer orig, global::PlayerController self, PlayerRef voted);
        public static event hook_Rpc_VoteForPlayer Rpc_VoteForPlayer;
        internal static void Run_Rpc_VoteForPlayer(global::PlayerController self, PlayerRef voted, orig_Rpc_VoteForPlayer orig)
        {
            foreach (hook_Rpc_VoteForPlayer hook in HookChain.Of(Rpc_VoteForPlayer)) { orig_Rpc_VoteForPlayer inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, voted);
        }

        public delegate void orig_Rpc_SkipVote(global::PlayerController self);
        public delegate void hook_Rpc_SkipVote(orig_Rpc_SkipVote orig, global::PlayerController self);
        public static event hook_Rpc_SkipVote Rpc_SkipVote;
        internal static void Run_Rpc_SkipVote(global::PlayerController self, orig_Rpc_SkipVote orig)
        {
            foreach (hook_Rpc_SkipVote hook in HookChain.Of(Rpc_SkipVote)) { orig_Rpc_SkipVote inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_Rpc_TransformWolf(global::PlayerController self);
        public delegate void hook_Rpc_TransformWolf(orig_Rpc_TransformWolf orig, global::PlayerController self);
        public static event hook_Rpc_TransformWolf Rpc_TransformWolf;
        internal static void Run_Rpc_TransformWolf(global::PlayerController self, orig_Rpc_TransformWolf orig)
        {
            foreach (hook_Rpc_TransformWolf hook in HookChain.Of(Rpc_TransformWolf)) { orig_Rpc_TransformWolf inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_Rpc_KickAnimation(global::PlayerController self);
        public delegate void hook_Rpc_KickAnimation(orig_Rpc_KickAnimation orig, global::PlayerController self);
        public static event hook_Rpc_KickAnimation Rpc_KickAnimation;
        internal static void Run_Rpc_KickAnimation(global::PlayerController self, orig_Rpc_KickAnimation orig)
        {
            foreach (hook_Rpc_KickAnimation hook in HookChain.Of(Rpc_KickAnimation)) { orig_Rpc_KickAnimation inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_Rpc_ShowShot(global::PlayerController self);
        public delegate void hook_Rpc_ShowShot(orig_Rpc_ShowShot orig, global::PlayerController self);
        public static event hook_Rpc_ShowShot Rpc_ShowShot;
        internal static void Run_Rpc_ShowShot(global::PlayerController self, orig_Rpc_ShowShot orig)
        {
            foreach (hook_Rpc_ShowShot hook in HookChain.Of(Rpc_ShowShot)) { orig_Rpc_ShowShot inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_Rpc_UpdateHat(global::PlayerController self, int hat);
        public delegate void hook_Rpc_UpdateHat(orig_Rpc_UpdateHat orig, global::PlayerController self, int hat);
        public static event hook_Rpc_UpdateHat Rpc_UpdateHat;
        internal static void Run_Rpc_UpdateHat(global::PlayerController self, int hat, orig_Rpc_UpdateHat orig)
        {
            foreach (hook_Rpc_UpdateHat hook in HookChain.Of(Rpc_UpdateHat)) { orig_Rpc_UpdateHat inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, hat);
        }

        public delegate void orig_Rpc_UpdateTalking(global::PlayerController self, bool talking);
        public delegate void hook_Rpc_UpdateTalking(orig_Rpc_UpdateTalking orig, global::PlayerController self, bool talking);
        public static event hook_Rpc_UpdateTalking Rpc_UpdateTalking;
        internal static void Run_Rpc_UpdateTalking(global::PlayerController self, bool talking, orig_Rpc_UpdateTalking orig)
        {
            foreach (hook_Rpc_UpdateTalking hook in HookChain.Of(Rpc_UpdateTalking)) { orig_Rpc_UpdateTalking inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, talking);
        }
    }
}
