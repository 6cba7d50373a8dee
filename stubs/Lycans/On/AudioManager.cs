// Stand-in for the On.AudioManager hook events that MonoMod's HookGen makes from the game's AudioManager:
// each hooked stand-in method runs through its chain (see HookChain).
using Fusion;
using UnityEngine;

namespace On
{
    public static partial class AudioManager
    {
        public delegate AudioSource orig_PlayPosition(string clip, Vector3 position, global::AudioManager.MixerTarget target, float maxDistance, float volume);
        public delegate AudioSource hook_PlayPosition(orig_PlayPosition orig, string clip, Vector3 position, global::AudioManager.MixerTarget target, float maxDistance, float volume);
        public static event hook_PlayPosition PlayPosition;
        internal static AudioSource Run_PlayPosition(string clip, Vector3 position, global::AudioManager.MixerTarget target, float maxDistance, float volume, orig_PlayPosition orig)
        {
            foreach (hook_PlayPosition hook in HookChain.Of(PlayPosition)) { orig_PlayPosition inner = orig; orig = (a0, a1, a2, a3, a4) => hook(inner, a0, a1, a2, a3, a4); }
            return orig(clip, position, target, maxDistance, volume);
        }

        public delegate void orig_PlayAndFollow(string clip, Transform target, global::AudioManager.MixerTarget mixer, float maxDistance, float volume);
        public delegate void hook_PlayAndFollow(orig_PlayAndFollow orig, string clip, Transform target, global::AudioManager.MixerTarget mixer, float maxDistance, float volume);
        public static event hook_PlayAndFollow PlayAndFollow;
        internal static void Run_PlayAndFollow(string clip, Transform target, global::AudioManager.MixerTarget mixer, float maxDistance, float volume, orig_PlayAndFollow orig)
        {
            foreach (hook_PlayAndFollow hook in HookChain.Of(PlayAndFollow)) { orig_PlayAndFollow inner = orig; orig = (a0, a1, a2, a3, a4) => hook(inner, a0, a1, a2, a3, a4); }
            orig(clip, target, mixer, maxDistance, volume);
        }
    }
}
