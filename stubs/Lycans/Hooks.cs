// Stand-in for the On.* hook events that MonoMod's HookGen makes from the game: each hooked stand-in
// method runs through its chain, the hook added last running first and calling the ones before it.
using System;
using System.Linq;

namespace On
{
    internal static class HookChain
    {
        internal static T[] Of<T>(T hooks) where T : Delegate => hooks == null ? new T[0] : hooks.GetInvocationList().Cast<T>().ToArray();
    }

    public static class GameManager
    {
        public delegate void orig_Spawned(global::GameManager self);
        public delegate void hook_Spawned(orig_Spawned orig, global::GameManager self);
        public static event hook_Spawned Spawned;
        internal static void Run_Spawned(global::GameManager self, orig_Spawned orig)
        {
            foreach (hook_Spawned hook in HookChain.Of(Spawned)) { orig_Spawned inner = orig; orig = s => hook(inner, s); }
            orig(self);
        }
    }

    public static class LightingManager
    {
        public delegate void orig_FixedUpdateNetwork(global::LightingManager self);
        public delegate void hook_FixedUpdateNetwork(orig_FixedUpdateNetwork orig, global::LightingManager self);
        public static event hook_FixedUpdateNetwork FixedUpdateNetwork;
        internal static void Run_FixedUpdateNetwork(global::LightingManager self, orig_FixedUpdateNetwork orig)
        {
            foreach (hook_FixedUpdateNetwork hook in HookChain.Of(FixedUpdateNetwork)) { orig_FixedUpdateNetwork inner = orig; orig = s => hook(inner, s); }
            orig(self);
        }
    }
}
