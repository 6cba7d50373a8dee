// Stand-in for the game's AudioManager: the game's sounds, named by key in its sound bank, each played
// through a mixer group. Nothing is heard here: each request makes an AudioSource that keeps what was asked
// (clip, group, volume, pitch, place, range) for as long as the clip lasts.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public partial class AudioManager : MonoBehaviour
{
    /// <summary>The mixer groups a sound can go through.</summary>
    public enum MixerTarget
    {
        Master,
        SFX,
        UI,
        MAP,
    }

    /// <summary>The game's sounds by key.</summary>
    public class AudioBank
    {
        public Dictionary<string, AudioClip> dictionary = new Dictionary<string, AudioClip>();
    }

    public static AudioManager Instance { get; private set; }

    public AudioBank soundBank = new AudioBank();
    public AudioMixerGroup masterMixer;
    public AudioMixerGroup sfxMixer;
    public AudioMixerGroup uiMixer;
    public AudioMixerGroup ambienceMixer;

    private void Awake()
    {
        Instance = this;
        if (masterMixer != null) return;
        var mixer = new AudioMixer { name = "Lycans" };
        masterMixer = mixer.Group("Master");
        sfxMixer = mixer.Group("SFX");
        uiMixer = mixer.Group("UI");
        ambienceMixer = mixer.Group("Ambience");
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public AudioMixerGroup GetMixerGroup(MixerTarget target)
    {
        switch (target)
        {
            case MixerTarget.SFX: return sfxMixer;
            case MixerTarget.UI: return uiMixer;
            case MixerTarget.MAP: return ambienceMixer;
            default: return masterMixer;
        }
    }

    /// <summary>Plays a sound for this player only, wherever they are.</summary>
    public static void Play(string clip, MixerTarget target, float volume = 1f, float pitch = 1f)
    {
        AudioSource source = Source(clip, target, volume, pitch, null);
        if (source != null) source.spatialBlend = 0f;
    }

    /// <summary>Plays a sound at a place of the world, heard up to maxDistance.</summary>
    public static AudioSource PlayPosition(string clip, Vector3 position, MixerTarget target, float maxDistance, float volume)
        => On.AudioManager.Run_PlayPosition(clip, position, target, maxDistance, volume, (a0, a1, a2, a3, a4) => PlayPositionCore(a0, a1, a2, a3, a4));

    private static AudioSource PlayPositionCore(string clip, Vector3 position, MixerTarget target, float maxDistance, float volume)
    {
        AudioSource source = Source(clip, target, volume, 1f, null);
        if (source == null) return null;
        source.transform.position = position;
        source.spatialBlend = 1f;
        source.maxDistance = maxDistance;
        return source;
    }

    /// <summary>Plays a sound that follows a moving object (a player's steps…), heard up to maxDistance.</summary>
    public static void PlayAndFollow(string clip, Transform target, MixerTarget mixer, float maxDistance, float volume)
        => On.AudioManager.Run_PlayAndFollow(clip, target, mixer, maxDistance, volume, (a0, a1, a2, a3, a4) => PlayAndFollowCore(a0, a1, a2, a3, a4));

    private static void PlayAndFollowCore(string clip, Transform target, MixerTarget mixer, float maxDistance, float volume)
    {
        AudioSource source = Source(clip, mixer, volume, 1f, target);
        if (source == null) return;
        source.spatialBlend = 1f;
        source.maxDistance = maxDistance;
    }

    private static AudioSource Source(string clip, MixerTarget target, float volume, float pitch, Transform parent)
    {
        AudioManager manager = Instance;
        if (manager == null || string.IsNullOrEmpty(clip)) return null;
        manager.soundBank.dictionary.TryGetValue(clip, out AudioClip audioClip);
        var go = new GameObject(clip);
        go.transform.SetParent(parent != null ? parent : manager.transform, false);
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = audioClip;
        source.outputAudioMixerGroup = manager.GetMixerGroup(target);
        source.volume = volume;
        source.pitch = pitch;
        source.Play();
        Destroy(go, audioClip != null && pitch > 0f ? audioClip.length / pitch : 1f);
        return source;
    }
}
