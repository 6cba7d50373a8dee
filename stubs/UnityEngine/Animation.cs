// Stand-in for Unity's animation: an Animator keeps its parameters, layers, speed and controller and
// plays nothing; clips hold their name and length; AnimationCurve and Gradient evaluate for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones { Spine = 7, Chest = 8, Neck = 9, Head = 10, UpperChest = 54 }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AnimatorUpdateMode { Normal }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public partial class Avatar : Object
    {
        public bool isValid { get; set; } = true;
        public bool isHuman { get; set; } = true;
    }

    public partial class Motion : Object
    {
    }

    public partial class AnimationClip : Motion
    {
        public float length { get; set; }
        /// <summary>Nothing is posed: sampling leaves the object as it is.</summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public partial class RuntimeAnimatorController : Object
    {
        /// <summary>Stand-in: the parameters it declares, i.e. every one set on an Animator that plays it.</summary>
        internal readonly Dictionary<string, AnimatorControllerParameterType> Declared = new Dictionary<string, AnimatorControllerParameterType>();
    }



    /// <summary>
    /// Keeps its parameters (declared by the controller or set by callers), layer weights, speed and the
    /// state last played. GetBoneTransform finds the bone among the children by its name (e.g. "Head",
    /// "mixamorig:Head", "Spine1" is not "Spine").
    /// </summary>
    public partial class Animator : Behaviour
    {
        private Dictionary<string, object> _values = new Dictionary<string, object>();
        private Dictionary<string, AnimatorControllerParameterType> _types = new Dictionary<string, AnimatorControllerParameterType>();
        private Dictionary<int, float> _layerWeights = new Dictionary<int, float>();
        private Dictionary<int, (int, float)> _states = new Dictionary<int, (int, float)>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        /// <summary>Layer 0 and every layer given a weight.</summary>
        public int layerCount => runtimeAnimatorController == null ? 0 : Math.Max(1, _layerWeights.Count == 0 ? 1 : _layerWeights.Keys.Max() + 1);

        internal override void OnCloned()
        {
            _values = new Dictionary<string, object>(_values);
            _types = new Dictionary<string, AnimatorControllerParameterType>(_types);
            _layerWeights = new Dictionary<int, float>(_layerWeights);
            _states = new Dictionary<int, (int, float)>(_states);
        }

        public static int StringToHash(string name)
        {
            // A stable hash of the name (Unity uses CRC32; callers only compare hashes).
            unchecked
            {
                uint crc = 0xFFFFFFFF;
                foreach (char ch in name ?? "")
                {
                    crc ^= (byte)ch;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
                return (int)~crc;
            }
        }

        /// <summary>The parameters set so far and those its controller declares, with their current values as defaults.</summary>
        public AnimatorControllerParameter[] parameters => Types.Select(p => new AnimatorControllerParameter
        {
            name = p.Key, type = p.Value,
            defaultFloat = p.Value == AnimatorControllerParameterType.Float ? GetFloat(p.Key) : 0f,
            defaultInt = p.Value == AnimatorControllerParameterType.Int ? GetInteger(p.Key) : 0,
            defaultBool = p.Value == AnimatorControllerParameterType.Bool ? GetBool(p.Key) : false,
        }).ToArray();

        /// <summary>
        /// Unity warns and ignores a name its controller lacks. Here any name becomes a parameter
        /// of that type, and it is also declared on the controller, so every Animator playing that
        /// controller lists it.
        /// </summary>
        private void Set(string name, AnimatorControllerParameterType type, object value) { _types[name] = type; _values[name] = value; if (runtimeAnimatorController != null) runtimeAnimatorController.Declared[name] = type; }
        /// <summary>Its own parameters, then those its controller declares (shared by every Animator playing it).</summary>
        private IEnumerable<KeyValuePair<string, AnimatorControllerParameterType>> Types => runtimeAnimatorController == null ? _types
            : _types.Concat(runtimeAnimatorController.Declared.Where(p => !_types.ContainsKey(p.Key)));
        private T Get<T>(string name) => _values.TryGetValue(name, out object v) && v is T t ? t : default;
        /// <summary>
        /// A hash that matches no known name falls back to its decimal text. Setting by an unknown
        /// hash therefore creates a parameter with that name, where Unity would warn.
        /// </summary>
        private string NameOf(int id) => Types.Select(p => p.Key).FirstOrDefault(k => StringToHash(k) == id) ?? id.ToString();

        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => SetFloat(NameOf(id), value);
        public float GetFloat(string name) => Get<float>(name);
        public float GetFloat(int id) => GetFloat(NameOf(id));
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
        public void SetBool(int id, bool value) => SetBool(NameOf(id), value);
        public bool GetBool(string name) => Get<bool>(name);
        public bool GetBool(int id) => GetBool(NameOf(id));
        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => SetInteger(NameOf(id), value);
        public int GetInteger(string name) => Get<int>(name);
        public int GetInteger(int id) => GetInteger(NameOf(id));
        /// <summary>
        /// The trigger stays true until Rebind. Unity resets a trigger when a transition consumes
        /// it.
        /// </summary>
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, true);
        /// <summary>Stand-in: whether a trigger is set and not yet reset.</summary>

        public float GetLayerWeight(int layerIndex) => _layerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => _layerWeights[layerIndex] = weight;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        /// <summary>
        /// This only records the state and time for each layer, storing a layer of -1 as layer 0
        /// and an unset time as 0. Unity searches every layer when the layer is -1 and starts the
        /// state playing.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => _states[Math.Max(0, layer)] = (stateNameHash, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);

        /// <summary>Nothing is evaluated: a manual update poses nothing.</summary>
        public void Update(float deltaTime) { }
        /// <summary>Forgets the parameters and states, as a rebind to the controller's defaults.</summary>
        public void Rebind()
        {
            // Layer weights survive. Parameters set only on this Animator disappear, and those the
            // controller declares read as default. Unity's Rebind keeps every parameter and
            // restores the controller's defaults.
            _values.Clear();
            _types.Clear();
            _states.Clear();
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            // Unity returns null without a humanoid avatar, but here a missing avatar still
            // searches. The search is depth-first and takes the first child whose name matches
            // after cutting any prefix up to the last colon, keeping only letters and digits, and
            // ignoring case.
            if (avatar != null && !avatar.isHuman) return null;
            string wanted = Normalize(humanBoneId.ToString());
            return Find(transform, wanted);
        }
        private static Transform Find(Transform t, string wanted)
        {
            foreach (Transform child in t.Children)
            {
                string n = child.name;
                int colon = n.LastIndexOf(':');
                if (colon >= 0) n = n.Substring(colon + 1);
                if (Normalize(n) == wanted) return child;
                Transform below = Find(child, wanted);
                if (below != null) return below;
            }
            return null;
        }
        private static string Normalize(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }


    public partial struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    /// <summary>Keys evaluated by cubic Hermite interpolation on their tangents, clamped outside the keys.</summary>
    [Serializable]
    public partial class AnimationCurve
    {
        private List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public AnimationCurve() { }

        public Keyframe[] keys
        {
            get => _keys.ToArray();
            set { _keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToList(); }
        }

        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            // Times outside the keys are always clamped. Unity clamps only under its default wrap
            // modes, which this stub lacks.
            if (_keys.Count == 1 || time <= _keys[0].time) return _keys[0].value;
            Keyframe last = _keys[_keys.Count - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe a = _keys[i - 1], b = _keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            float m0 = float.IsInfinity(a.outTangent) ? 0f : a.outTangent * dt, m1 = float.IsInfinity(b.inTangent) ? 0f : b.inTangent * dt;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value; // a stepped key
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * m1;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }
    }

    public enum GradientMode { Blend, Fixed }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys, blended linearly (or stepped in Fixed mode).</summary>
    [Serializable]
    public partial class Gradient
    {
        private GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colors.Clone(); set => _colors = (value ?? new GradientColorKey[0]).OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphas.Clone(); set => _alphas = (value ?? new GradientAlphaKey[0]).OrderBy(k => k.time).ToArray(); }
        public GradientMode mode { get; set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Pick(_colors.Length, i => _colors[i].time, i => _colors[i].color, time, Color.white, Color.LerpUnclamped);
            float a = Pick(_alphas.Length, i => _alphas[i].time, i => _alphas[i].alpha, time, 1f, Mathf.LerpUnclamped);
            return new Color(c.r, c.g, c.b, a);
        }

        private T Pick<T>(int n, Func<int, float> timeOf, Func<int, T> valueOf, float time, T none, Func<T, T, float, T> lerp)
        {
            if (n == 0) return none;
            if (time <= timeOf(0)) return valueOf(0);
            if (time >= timeOf(n - 1)) return valueOf(n - 1);
            int i = 1;
            while (timeOf(i) < time) i++;
            if (mode == GradientMode.Fixed) return valueOf(i);
            float span = timeOf(i) - timeOf(i - 1);
            return lerp(valueOf(i - 1), valueOf(i), span > 0f ? (time - timeOf(i - 1)) / span : 1f);
        }
    }
}
