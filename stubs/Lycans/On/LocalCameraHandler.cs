// Stand-in for the On.LocalCameraHandler hook events that MonoMod's HookGen makes from the game's LocalCameraHandler:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class LocalCameraHandler
    {
        public delegate void orig_LateUpdate(global::LocalCameraHandler self);
        public delegate void hook_LateUpdate(orig_LateUpdate orig, global::LocalCameraHandler self);
        public static event hook_LateUpdate LateUpdate;
        /// <summary>
        /// Hooks run only via this call; HookGen detours LocalCameraHandler.LateUpdate, so every
        /// call runs them.
        /// </summary>
        internal static void Run_LateUpdate(global::LocalCameraHandler self, orig_LateUpdate orig)
        {
            foreach (hook_LateUpdate hook in HookChain.Of(LateUpdate)) { orig_LateUpdate inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_SetViewInputVector(global::LocalCameraHandler self, Vector2 view);
        public delegate void hook_SetViewInputVector(orig_SetViewInputVector orig, global::LocalCameraHandler self, Vector2 view);
        public static event hook_SetViewInputVector SetViewInputVector;
        internal static void Run_SetViewInputVector(global::LocalCameraHandler self, Vector2 view, orig_SetViewInputVector orig)
        {
            foreach (hook_SetViewInputVector hook in HookChain.Of(SetViewInputVector)) { orig_SetViewInputVector inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, view);
        }
    }
}
