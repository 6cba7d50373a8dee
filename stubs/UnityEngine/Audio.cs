// Stand-in for Unity's audio: nothing is heard. Clips keep their samples; a source keeps its settings and
// counts as playing from Play until its clip's length has run (in game time, at its pitch) or Stop,
// looping clips until Stop. Mixers keep their exposed parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public partial class AudioClip : Object
    {
        private float[] _samples = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples < 0) throw new ArgumentException("AudioClip.Create: bad format");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _samples = new float[lengthSamples * channels] };
        }

        protected internal override Object CloneAsset()
        {
            var copy = (AudioClip)base.CloneAsset();
            copy._samples = (float[])_samples.Clone();
            return copy;
        }

        /// <summary>Writes interleaved samples from a sample offset.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && start + i < _samples.Length; i++) _samples[start + i] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = start + i < _samples.Length ? _samples[start + i] : 0f;
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        private bool _playing, _paused;
        private float _startedAt, _pausedAt;
        private AnimationCurve _rolloff = new AnimationCurve();
        private readonly List<(AudioClip, float)> _oneShots = new List<(AudioClip, float)>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        private float Span => clip == null ? 0f : clip.length / Mathf.Max(Mathf.Abs(pitch), 1E-6f);

        /// <summary>Playing from Play until the clip has run (looping ones until Stop); one-shots count too.</summary>
        public bool isPlaying
        {
            get
            {
                _oneShots.RemoveAll(s => Time.time >= s.Item2);
                if (_oneShots.Count > 0 && isActiveAndEnabled) return true;
                if (!_playing || _paused || clip == null || !isActiveAndEnabled) return false;
                if (loop) return true;
                if (Time.time - _startedAt >= Span) { _playing = false; return false; }
                return true;
            }
        }

        public float time
        {
            get
            {
                if (!_playing || clip == null || Span <= 0f) return 0f;
                float elapsed = ((_paused ? _pausedAt : Time.time) - _startedAt) * Mathf.Abs(pitch);
                return loop ? elapsed % clip.length : Mathf.Min(elapsed, clip.length);
            }
            set { _startedAt = Time.time - value / Mathf.Max(Mathf.Abs(pitch), 1E-6f); }
        }

        public void Play()
        {
            if (clip == null) return;
            _playing = true; _paused = false; _startedAt = Time.time;
        }
        public void Stop() { _playing = false; _paused = false; _oneShots.Clear(); }
        /// <summary>
        /// The volumeScale argument is ignored here. Unity plays the one-shot at the source's
        /// volume times volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            _oneShots.Add((clip, Time.time + clip.length / Mathf.Max(Mathf.Abs(pitch), 1E-6f)));
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { if (type == AudioSourceCurveType.CustomRolloff) _rolloff = curve; }
    }


    public partial class AudioListener : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }

    /// <summary>Keeps its exposed parameters and groups; nothing is mixed.</summary>
    public partial class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        /// <summary>Stand-in: a group of this mixer, made once per name (Master at first use).</summary>
        public AudioMixerGroup Group(string name)
        {
            AudioMixerGroup g = _groups.FirstOrDefault(x => x.name == name);
            if (g == null) { g = new AudioMixerGroup { name = name, audioMixer = this }; _groups.Add(g); }
            return g;
        }
        /// <summary>
        /// This stub accepts any name and always returns true. Unity's SetFloat returns false when
        /// the mixer has no exposed parameter by that name. GetFloat here returns false for any
        /// name never set, even one the mixer exposes in Unity.
        /// </summary>
        public bool SetFloat(string name, float value) { _values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _values.TryGetValue(name, out value);
    }
}
