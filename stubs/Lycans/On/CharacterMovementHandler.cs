// Stand-in for the On.CharacterMovementHandler hook events that MonoMod's HookGen makes from the game's CharacterMovementHandler:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class CharacterMovementHandler
    {
        public delegate void orig_FixedUpdateNetwork(global::CharacterMovementHandler self);
        public delegate void hook_FixedUpdateNetwork(orig_FixedUpdateNetwork orig, global::CharacterMovementHandler self);
        public static event hook_FixedUpdateNetwork FixedUpdateNetwork;
        internal static void Run_FixedUpdateNetwork(global::CharacterMovementHandler self, orig_FixedUpdateNetwork orig)
        {
            foreach (hook_FixedUpdateNetwork hook in HookChain.Of(FixedUpdateNetwork)) { orig_FixedUpdateNetwork inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }
    }
}
