// Stand-in for Unity's particle systems: nothing is simulated in space or drawn. A system keeps every
// module setting (modules are structs whose setters write through to their system, as in Unity) and
// counts its live particles: those emitted by Emit, by its bursts and by its rate over time while it
// plays, each living its start lifetime.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, RandomColor = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, None = 5 }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D }
    public enum ParticleSystemCollisionQuality { High, Medium }

    public partial class ParticleSystem : Component
    {
        private Dictionary<string, object> _settings = new Dictionary<string, object>();
        private List<float> _deaths = new List<float>();
        private Burst[] _bursts = new Burst[0];
        private bool _playing, _paused, _emitting;
        private float _startedAt, _lastStep, _carry;
        private int _burstsDone;

        internal T Get<T>(string key, T fallback) => _settings.TryGetValue(key, out object v) && v is T t ? t : fallback;
        internal void Set(string key, object value) { Step(); _settings[key] = value; }

        internal override void OnAttached()
        {
            // As in Unity, a system comes with its renderer, and with play on awake starts at once.
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (main.playOnAwake) Play(false);
        }
        internal override void OnCloned()
        {
            _settings = new Dictionary<string, object>(_settings);
            _deaths = new List<float>(_deaths);
            _bursts = (Burst[])_bursts.Clone();
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);
        public CollisionModule collision => new CollisionModule(this);

        private ParticleSystem[] WithChildren(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>Counts the particles born and dead since the last look, from the game clock.</summary>
        private void Step()
        {
            float now = Time.time;
            if (_playing && !_paused && _emitting)
            {
                MainModule m = main;
                float end = m.loop ? float.PositiveInfinity : _startedAt + m.duration;
                float from = Math.Max(_lastStep, _startedAt), to = Math.Min(now, end);
                EmissionModule e = emission;
                if (e.enabled && to > from)
                {
                    // The emission rate is always rateOverTime.Evaluate(0f), so a rate curve's
                    // shape over the duration is ignored and two constants give their middle.
                    // rateOverDistance is never read, whereas Unity evaluates the rate as the
                    // system plays and also emits by distance moved.
                    _carry += e.rateOverTime.Evaluate(0f) * (to - from);
                    int born = (int)_carry;
                    _carry -= born;
                    Birth(born, from);
                    float cycle = m.duration > 0f ? m.duration : float.PositiveInfinity;
                    int done = 0;
                    // Bursts repeat only once per duration, and only while looping. Their
                    // cycleCount, repeatInterval and probability are ignored, whereas Unity fires
                    // each burst cycleCount times, repeatInterval apart, each time with the given
                    // probability.
                    foreach (Burst b in _bursts)
                        for (float at = _startedAt + b.time; at <= to && (m.loop || at <= end); at += cycle)
                        {
                            // The burst count is count.Evaluate(0f) truncated, so two constants
                            // always give their middle rather than Unity's random pick between
                            // them.
                            if (done++ >= _burstsDone) { Birth((int)b.count.Evaluate(0f), at); _burstsDone++; }
                            if (!m.loop || float.IsInfinity(cycle)) break;
                        }
                }
                if (now >= end) _emitting = false;
            }
            _lastStep = now;
            _deaths.RemoveAll(d => d <= now);
        }
        private void Birth(int count, float at)
        {
            // Every particle in a batch gets the same lifetime, startLifetime.Evaluate(0f), which
            // is the middle value for two constants. Unity picks a random lifetime per particle
            // between min and max.
            float life = main.startLifetime.Evaluate(0f);
            int room = main.maxParticles - _deaths.Count;
            for (int i = 0; i < Math.Min(count, room); i++) _deaths.Add(at + life);
        }

        public bool isPlaying { get { Step(); return _playing && !_paused && (_emitting || _deaths.Count > 0); } }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in WithChildren(withChildren))
            {
                ps.Step();
                if (ps._paused) { ps._paused = false; ps._lastStep = Time.time; continue; }
                if (ps._playing && ps._emitting) continue;
                ps._playing = true; ps._emitting = true; ps._startedAt = ps._lastStep = Time.time; ps._carry = 0f; ps._burstsDone = 0;
                ps.Birth(0, Time.time);
            }
        }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in WithChildren(withChildren))
            {
                ps.Step();
                ps._emitting = false;
                ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps._deaths.Clear(); ps._playing = false; }
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (ParticleSystem ps in WithChildren(withChildren)) { ps.Step(); ps._deaths.Clear(); } }

        public void Emit(int count)
        {
            Step();
            Birth(count, Time.time);
            if (!_playing) { _playing = true; _startedAt = _lastStep = Time.time; }
        }
        public void Emit(EmitParams emitParams, int count)
        {
            Step();
            // Only startLifetime is taken from emitParams. Position, velocity, rotation, size and
            // color are accepted but unused, since no per-particle data is kept, unlike Unity,
            // which applies them to the emitted particles.
            float life = emitParams.HasLifetime ? emitParams.startLifetime : main.startLifetime.Evaluate(0f);
            int room = main.maxParticles - _deaths.Count;
            for (int i = 0; i < Math.Min(count, room); i++) _deaths.Add(Time.time + life);
            if (!_playing) { _playing = true; _startedAt = _lastStep = Time.time; }
        }

        public partial struct Burst
        {
            public Burst(float time, short count) : this(time, (MinMaxCurve)count) { }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
        }

        /// <summary>What Emit overrides for the particles it makes.</summary>
        public partial struct EmitParams
        {
            private float _lifetime;
            internal bool HasLifetime;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get => _lifetime; set { _lifetime = value; HasLifetime = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        /// <summary>A value as a constant, two constants, a curve or two curves (scaled by curveMultiplier).</summary>
        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            /// <summary>The value at a normalised time; between two values, their middle (lerp 0.5).</summary>
            public float Evaluate(float time) => Evaluate(time, 0.5f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax != null ? curveMax.Evaluate(time) : 0f) * curveMultiplier;
                    default: return Mathf.Lerp(curveMin != null ? curveMin.Evaluate(time) : 0f, curveMax != null ? curveMax.Evaluate(time) : 0f, lerpFactor) * curveMultiplier;
                }
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // Each module reads and writes its settings in its system under "<module>.<member>".
        public partial struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("main." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("main." + key, value);
            public float duration { get => Get(5f); set => Set(value); }
            public bool loop { get => Get(true); set => Set(value); }
            public bool playOnAwake { get => Get(true); set => Set(value); }
            public MinMaxCurve startLifetime { get => Get<MinMaxCurve>(5f); set => Set(value); }
            public MinMaxCurve startSpeed { get => Get<MinMaxCurve>(5f); set => Set(value); }
            public MinMaxCurve startSize { get => Get<MinMaxCurve>(1f); set => Set(value); }
            /// <summary>
            /// This reads and writes constantMax whatever the mode, so in curve modes it never
            /// touches curveMultiplier, which is what Unity's multiplier scales there.
            /// </summary>
            public float startSizeMultiplier { get => startSize.constantMax; set { MinMaxCurve c = startSize; c.constantMax = value; startSize = c; } }
            public MinMaxCurve startRotation { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public MinMaxGradient startColor { get => Get<MinMaxGradient>(Color.white); set => Set(value); }
            public MinMaxCurve gravityModifier { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => Get(ParticleSystemSimulationSpace.Local); set => Set(value); }
            public int maxParticles { get => Get(1000); set => Set(value); }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("emission." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("emission." + key, value);
            public bool enabled { get => Get(true); set => Set(value); }
            public MinMaxCurve rateOverTime { get => Get<MinMaxCurve>(10f); set => Set(value); }
            /// <summary>
            /// Like startSizeMultiplier, this always edits constantMax, even in curve modes, where
            /// Unity changes curveMultiplier instead.
            /// </summary>
            public float rateOverTimeMultiplier { get => rateOverTime.constantMax; set { MinMaxCurve c = rateOverTime; c.constantMax = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts?.Length ?? 0);
            public void SetBursts(Burst[] bursts, int size) { _ps.Step(); _ps._bursts = (bursts ?? new Burst[0]).Take(size).ToArray(); }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("shape." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("shape." + key, value);
            public bool enabled { get => Get(true); set => Set(value); }
            public ParticleSystemShapeType shapeType { get => Get(ParticleSystemShapeType.Cone); set => Set(value); }
            public float radius { get => Get(1f); set => Set(value); }
            public float radiusThickness { get => Get(1f); set => Set(value); }
            public float angle { get => Get(25f); set => Set(value); }
            public Vector3 position { get => Get(Vector3.zero); set => Set(value); }
            public Vector3 rotation { get => Get(Vector3.zero); set => Set(value); }
            public Vector3 scale { get => Get(Vector3.one); set => Set(value); }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("colorOverLifetime." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("colorOverLifetime." + key, value);
            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxGradient color { get => Get<MinMaxGradient>(Color.white); set => Set(value); }
        }

        public partial struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("sizeOverLifetime." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("sizeOverLifetime." + key, value);
            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxCurve size { get => Get<MinMaxCurve>(1f); set => Set(value); }
            public MinMaxCurve x { get => Get<MinMaxCurve>(1f); set => Set(value); }
            public MinMaxCurve y { get => Get<MinMaxCurve>(1f); set => Set(value); }
            public MinMaxCurve z { get => Get<MinMaxCurve>(1f); set => Set(value); }
        }

        public partial struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("velocityOverLifetime." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("velocityOverLifetime." + key, value);
            public bool enabled { get => Get(false); set => Set(value); }
            public ParticleSystemSimulationSpace space { get => Get(ParticleSystemSimulationSpace.Local); set => Set(value); }
            public MinMaxCurve x { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public MinMaxCurve y { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public MinMaxCurve z { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public MinMaxCurve orbitalY { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public MinMaxCurve orbitalZ { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public MinMaxCurve radial { get => Get<MinMaxCurve>(0f); set => Set(value); }
        }

        public partial struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("limitVelocityOverLifetime." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("limitVelocityOverLifetime." + key, value);
            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxCurve limit { get => Get<MinMaxCurve>(1f); set => Set(value); }
            public float dampen { get => Get(0f); set => Set(value); }
            public MinMaxCurve drag { get => Get<MinMaxCurve>(0f); set => Set(value); }
        }

        public partial struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("rotationOverLifetime." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("rotationOverLifetime." + key, value);
            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxCurve x { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public MinMaxCurve y { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public MinMaxCurve z { get => Get<MinMaxCurve>(0.7853982f); set => Set(value); }
        }

        public partial struct NoiseModule
        {
            private readonly ParticleSystem _ps;
            internal NoiseModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("noise." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("noise." + key, value);
            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxCurve strength { get => Get<MinMaxCurve>(1f); set => Set(value); }
            public float frequency { get => Get(0.5f); set => Set(value); }
        }

        public partial struct TrailModule
        {
            private readonly ParticleSystem _ps;
            internal TrailModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("trails." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("trails." + key, value);
            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxCurve lifetime { get => Get<MinMaxCurve>(1f); set => Set(value); }
            public MinMaxCurve widthOverTrail { get => Get<MinMaxCurve>(1f); set => Set(value); }
            public bool inheritParticleColor { get => Get(true); set => Set(value); }
        }

        public partial struct CollisionModule
        {
            private readonly ParticleSystem _ps;
            internal CollisionModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("collision." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("collision." + key, value);
            public bool enabled { get => Get(false); set => Set(value); }
            public ParticleSystemCollisionType type { get => Get(ParticleSystemCollisionType.Planes); set => Set(value); }
            public ParticleSystemCollisionMode mode { get => Get(ParticleSystemCollisionMode.Collision3D); set => Set(value); }
            public ParticleSystemCollisionQuality quality { get => Get(ParticleSystemCollisionQuality.High); set => Set(value); }
            public MinMaxCurve lifetimeLoss { get => Get<MinMaxCurve>(0f); set => Set(value); }
            public bool enableDynamicColliders { get => Get(true); set => Set(value); }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        internal override Bounds LocalBounds
        {
            get
            {
                ParticleSystem ps = gameObject != null ? gameObject.GetComponent<ParticleSystem>() : null;
                if (ps == null) return default;
                ParticleSystem.ShapeModule s = ps.shape;
                // Unity's bounds enclose the live particles. This box ignores them, and shape type
                // and scale, and is sized from shape radius plus start speed times start lifetime,
                // centered on shape.position. For example, radius 1, speed 5 and lifetime 5 give a
                // reach of 26 and a cube 52 wide, even with no particles alive.
                float reach = s.radius + ps.main.startSpeed.Evaluate(0f) * ps.main.startLifetime.Evaluate(0f);
                return new Bounds(s.position, Vector3.one * 2f * reach);
            }
        }
    }
}
