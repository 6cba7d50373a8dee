// Stand-in for the On.VoiceSpeaker hook events that MonoMod's HookGen makes from the game's VoiceSpeaker:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class VoiceSpeaker
    {
        public delegate void orig_Update(global::VoiceSpeaker self);
        public delegate void hook_Update(orig_Update orig, global::VoiceSpeaker self);
        public static event hook_Update Update;
        internal static void Run_Update(global::VoiceSpeaker self, orig_Update orig)
        {
            foreach (hook_Update hook in HookChain.Of(Update)) { orig_Update inner = orig; orig = a0 => hook(inner, a0); }
            orig(self);
        }
    }
}
