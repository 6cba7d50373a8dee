// Stand-in for the On.LightingManager hook events that MonoMod's HookGen makes from the game's LightingManager:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class LightingManager
    {
        public delegate void orig_FixedUpdateNetwork(global::LightingManager self);
        public delegate void hook_FixedUpdateNetwork(orig_FixedUpdateNetwork orig, global::LightingManager self);
        public static event hook_FixedUpdateNetwork FixedUpdateNetwork;
        /// <summary>
        /// In this stub the hooks fire only through Run_FixedUpdateNetwork. MonoMod HookGen detours
        /// the game's LightingManager.FixedUpdateNetwork once a handler is added, so any call fires
        /// them.
        /// </summary>
        internal static void Run_FixedUpdateNetwork(global::LightingManager self, orig_FixedUpdateNetwork orig)
        {
            foreach (hook_FixedUpdateNetwork hook in HookChain.Of(FixedUpdateNetwork)) { orig_FixedUpdateNetwork inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_UpdateLighting(global::LightingManager self);
        public delegate void hook_UpdateLighting(orig_UpdateLighting orig, global::LightingManager self);
        public static event hook_UpdateLighting UpdateLighting;
        internal static void Run_UpdateLighting(global::LightingManager self, orig_UpdateLighting orig)
        {
            foreach (hook_UpdateLighting hook in HookChain.Of(UpdateLighting)) { orig_UpdateLighting inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_UpdateLight(global::LightingManager self, global::CustomLight sceneLight);
        public delegate void hook_UpdateLight(orig_UpdateLight orig, global::LightingManager self, global::CustomLight sceneLight);
        public static event hook_UpdateLight UpdateLight;
        internal static void Run_UpdateLight(global::LightingManager self, global::CustomLight sceneLight, orig_UpdateLight orig)
        {
            foreach (hook_UpdateLight hook in HookChain.Of(UpdateLight)) { orig_UpdateLight inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, sceneLight);
        }
    }
}
