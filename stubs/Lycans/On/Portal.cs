// Stand-in for the On.Portal hook events that MonoMod's HookGen makes from the game's Portal:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class Portal
    {
        public delegate void orig_FixedUpdateNetwork(global::Portal self);
        public delegate void hook_FixedUpdateNetwork(orig_FixedUpdateNetwork orig, global::Portal self);
        public static event hook_FixedUpdateNetwork FixedUpdateNetwork;
        /// <summary>
        /// The hook chain runs only while this is called and is rebuilt from the event on each
        /// call; with HookGen, adding to the event detours the game's method at once.
        /// </summary>
        internal static void Run_FixedUpdateNetwork(global::Portal self, orig_FixedUpdateNetwork orig)
        {
            foreach (hook_FixedUpdateNetwork hook in HookChain.Of(FixedUpdateNetwork)) { orig_FixedUpdateNetwork inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }

        public delegate void orig_OnTriggerEnter(global::Portal self, Collider other);
        public delegate void hook_OnTriggerEnter(orig_OnTriggerEnter orig, global::Portal self, Collider other);
        public static event hook_OnTriggerEnter OnTriggerEnter;
        internal static void Run_OnTriggerEnter(global::Portal self, Collider other, orig_OnTriggerEnter orig)
        {
            foreach (hook_OnTriggerEnter hook in HookChain.Of(OnTriggerEnter)) { orig_OnTriggerEnter inner = orig; orig = (a0, a1) => hook(inner, a0, a1); }
            orig(self, other);
        }

        public delegate void orig_StartActivationTimer(global::Portal self);
        public delegate void hook_StartActivationTimer(orig_StartActivationTimer orig, global::Portal self);
        public static event hook_StartActivationTimer StartActivationTimer;
        internal static void Run_StartActivationTimer(global::Portal self, orig_StartActivationTimer orig)
        {
            foreach (hook_StartActivationTimer hook in HookChain.Of(StartActivationTimer)) { orig_StartActivationTimer inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }
    }
}
