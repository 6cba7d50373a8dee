// Stand-in for the On.RoomCode hook events that MonoMod's HookGen makes from the game's RoomCode:
// each hooked stand-in method runs through its chain (see HookChain).
using System;
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class RoomCode
    {
        public delegate string orig_Create(int length);
        public delegate string hook_Create(orig_Create orig, int length);
        public static event hook_Create Create;
        internal static string Run_Create(int length, orig_Create orig)
        {
            foreach (hook_Create hook in HookChain.Of(Create)) { orig_Create inner = orig; orig = a0 => hook(inner, a0); }
            return orig(length);
        }
    }
}
