/*
 * Plays a scripted sacrifice scene, about 21 seconds long, that each client builds and animates on
 * its own from the shared ritual state. Install adds the single component and hooks the local
 * camera so that scripted shots replace the normal camera while the scene runs. Update watches for
 * the Cinematic phase: on entering it, Begin captures positions and builds the props, and on
 * leaving it, End destroys them. In between, each frame turns the seconds since CineStart into
 * sounds, particles and moving props, and uses the previous frame's time so that each timed beat
 * fires only once. OnGUI draws letterbox bars, the strike flash and the title set by ShowTitle.
 */
using System.Collections.Generic;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Necromancer;

/// <summary>
/// La cinématique du sacrifice — jouée localement, à l'identique, par chaque client
/// pendant la phase du sacrifice. ~21 s.
/// </summary>
internal sealed class Cinematic : MonoBehaviour
{
    /// <summary>
    /// The one live component. The static camera hook and ShowTitle reach the scene through this
    /// field.
    /// </summary>
    private static Cinematic _instance;

    /// <summary>
    /// Beat times, in seconds after CineStart. Some are also reused as sizes and durations: Stab is
    /// the camera crossfade length, Fall is the corpse shrink time, CircleIn sets the totem ring
    /// distance and Totems sets the dust radius.
    /// </summary>
    private const float Stab = 0.8f;
    private const float Fall = 1.2f;
    private const float Pray = 2.5f;
    private const float CircleIn = 3f;
    private const float Totems = 4.5f;
    private const float Strike = 12f;
    private const float Rise = 12.5f;
    private const float Howl = 17.5f;

    private bool _running;
    /// <summary>
    /// Time of the previous frame. Starting at -1 lets a first frame that arrives late, say at t =
    /// 5, fire Stab, Fall, Pray and Totems together, so the beats are caught up.
    /// </summary>
    private float _lastT = -1f;

    /// <summary>
    /// Captured once in Begin; the scene does not follow players who move afterwards.
    /// </summary>
    private Vector3 _center;
    private Vector3 _necroPos;
    private Vector3 _victimPos;
    private Vector3 _forward;
    private PlayerController _necro;
    private PlayerController _victim;

    private GameObject _root, _circle, _corpse, _bolt;
    private Material _circleMat;
    private Light _light;
    private ParticleSystem _blood, _dust, _embers, _fire, _smoke;
    private readonly List<Transform> _totems = new();
    private Visuals.BeastRig _beast;
    private AudioSource _rumble;
    /// <summary>
    /// Set to 1 at Strike and decays at 2.5 per second, so it lasts about 0.4 s. It drives both the
    /// light spike and the white screen overlay.
    /// </summary>
    private float _flash;
    /// <summary>
    /// Time.time at which the title disappears.
    /// </summary>
    private float _titleUntil;
    private string _title, _subtitle;
    private Color _titleColor;
    private GUIStyle _titleStyle, _subStyle;

    /// <summary>
    /// Static cache, so the soft dot texture is built once and shared by every particle material.
    /// </summary>
    private static Texture2D _dot;

    public static void Install(GameObject host)
    {
        _instance = host.AddComponent<Cinematic>();
        // While the scene runs, the hook returns before calling orig, so the game's own camera
        // code cannot overwrite the scripted pose. Without a LocalCamera, normal behaviour
        // resumes.
        On.LocalCameraHandler.LateUpdate += (orig, self) =>
        {
            if (_instance != null && _instance._running && self != null && self.LocalCamera != null)
            {
                _instance.PlaceCamera(self.LocalCamera);
                return;
            }
            orig(self);
        };
    }

    private void Update()
    {
        var s = Ritual.State;
        // The scene plays only while the state object is valid and the phase is Cinematic. The two
        // checks below act on edges, so Begin and End each run once per transition.
        bool playing = s != null && s.Object != null && s.Object.IsValid && s.Phase == NecroState.Cinematic;
        if (playing && !_running) Begin(s);
        else if (!playing && _running) End();
        if (!_running) return;

        float t = Ritual.Now(s) - s.CineStart;   // secondes DEPUIS ce tick-là, pas depuis Phase 5 (cf. NecroState)
        Play(t);
        // Stored after Play, so Crossed on the next frame compares against this frame's time.
        _lastT = t;
    }

    private void Begin(NecroState s)
    {
        _running = true;
        _lastT = -1f;
        _necro = PlayerLookup.ByIndex(s.Necro);
        _victim = PlayerLookup.ByIndex(s.Beast);
        _center = s.Circle;
        _necroPos = _necro != null ? _necro.transform.position : _center + Vector3.back * 2f;
        _victimPos = _victim != null ? _victim.transform.position : _center;
        // _forward is the flat direction from the circle toward the necromancer. Example: a
        // necromancer at center + (3, 0, 4) gives (0.6, 0, 0.8). Closer than about 0.32 units
        // (sqrMagnitude 0.1), it falls back to world forward.
        _forward = _necroPos - _center;
        _forward.y = 0f;
        _forward = _forward.sqrMagnitude > 0.1f ? _forward.normalized : Vector3.forward;

        // The root must exist before BuildScene, because every prop is parented to it. Destroying
        // it in End removes them all.
        _root = new GameObject("NecroCinematic");
        BuildScene();

        // 3ᵉ personne le temps du rite.
        var local = PlayerController.Local;
        if (local != null) local.ShowThirdPersonModels(true);
        Log.Info("[Necromancer] Cinématique d'invocation.");
    }

    private void End()
    {
        _running = false;
        var local = PlayerController.Local;
        // A dead local player is left in third person. The victim's model, hidden by MakeCorpse,
        // is shown again unless the victim is the local player.
        if (local != null && !local.IsDead) local.ShowThirdPersonModels(false);
        if (_victim != null)
            _victim.ShowThirdPersonModels(_victim != local);
        if (_rumble != null) _rumble.Stop();
        if (_root != null) Destroy(_root);
        _root = null;
        _totems.Clear();
        _beast = null;
        // References are dropped so the next Begin starts from nothing. The material and light are
        // not nulled, but Play only runs after a fresh BuildScene has replaced them.
        _corpse = _bolt = _circle = null;
    }

    public static void ShowTitle()
    {
        // The title depends on the local player's role: the beast's index, the necromancer's
        // index, or anyone else.
        if (_instance == null) return;
        var s = Ritual.State;
        var local = PlayerController.Local;
        if (s != null && local != null && local.Index == s.Beast)
            _instance.Title("DÉVORE-LES TOUS",
                Translations.Text("Sauf ton maître, le Nécromancien.", "Except your master, the Necromancer."),
                new Color(0.9f, 0.15f, 0.1f));
        else if (s != null && local != null && local.Index == s.Necro)
            _instance.Title("NOURRIS TA BÊTE",
                Translations.Text("Du sang, toutes les " + ((int)Plugin.BloodSeconds) + " secondes.", "Blood, every " + ((int)Plugin.BloodSeconds) + " seconds."),
                new Color(0.7f, 0.3f, 0.95f));
        else
            _instance.Title(Translations.Text("TUEZ LA BÊTE", "KILL THE BEAST"),
                Translations.Text("… ou survivez.", "… or survive."),
                new Color(0.95f, 0.2f, 0.15f));
    }

    private void Title(string title, string subtitle, Color color)
    {
        _title = title;
        _subtitle = subtitle;
        _titleColor = color;
        // Five-second window; OnGUI fades the title in and out within it.
        _titleUntil = Time.time + 5f;
    }

    // --------------------------------------------------------------- scène

    private void BuildScene()
    {
        // Le cercle de sacrifice : un quad texturé à même le sol.
        _circle = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The primitive's collider is removed so the decorative quad has no collision.
        Destroy(_circle.GetComponent<Collider>());
        _circle.transform.SetParent(_root.transform, false);
        // Raised 0.06 above the centre so the quad sits just over the ground it lies on.
        _circle.transform.position = _center + Vector3.up * 0.06f;
        // Queue 3100 draws after default transparent geometry. Alpha starts at 0, so the circle is
        // invisible until Play opens it.
        _circleMat = new Material(Shader.Find("Sprites/Default"))
        {
            mainTexture = Visuals.CircleTexture(),
            renderQueue = 3100,
            color = new Color(1f, 0.1f, 0.05f, 0f),
        };
        _circle.GetComponent<Renderer>().sharedMaterial = _circleMat;

        var lightGo = new GameObject("Light");
        lightGo.transform.SetParent(_root.transform, false);
        lightGo.transform.position = _center + Vector3.up * 1.5f;
        _light = lightGo.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.range = 14f;
        _light.color = new Color(1f, 0.15f, 0.05f);
        // Dark until Play raises it from the circle's opening.
        _light.intensity = 0f;

        // Les totems : six autels de pierre autour du cercle, tournés vers lui.
        for (int i = 0; i < 6; i++)
        {
            // Angles 30, 90, 150, 210, 270 and 330 from _forward leave no totem directly on the
            // line toward the necromancer. Each stands 3.8 units out (CircleIn + 0.8) and faces
            // the centre through -dir.
            float ang = i * 60f + 30f;
            Vector3 dir = Quaternion.Euler(0f, ang, 0f) * _forward;
            Vector3 at = Ground(_center + dir * (CircleIn + 0.8f));
            _totems.Add(Totem(at, Quaternion.LookRotation(-dir, Vector3.up)));
        }

        // Les particules : toutes locales au rite — elles partent avec lui.
        _blood = Particles("Blood", new Color(0.55f, 0.02f, 0.02f), 0.06f, 0.5f, 0f, 3f, false);
        _dust = Particles("Dust", new Color(0.35f, 0.3f, 0.27f, 0.6f), 0.5f, 2.5f, 0f, 1.2f, false);
        _embers = Particles("Embers", new Color(1f, 0.35f, 0.08f), 0.08f, 3f, 0f, 1.5f, true);
        _fire = Particles("Fire", new Color(1f, 0.55f, 0.1f), 0.7f, 1.6f, 0f, 4f, true);
        _smoke = Particles("Smoke", new Color(0.08f, 0.05f, 0.05f, 0.7f), 1.4f, 3f, 0f, 2.5f, false);
        // Fire, smoke and embers spawn on a flat ring at the centre. They orbit around Y, are
        // pulled slightly inward by the negative radial value and rise, with fire rising fastest.
        // The 90-degree X rotation lays the circle shape flat.
        foreach (var ps in new[] { _fire, _smoke, _embers })
        {
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.orbitalY = ps == _smoke ? 2.5f : 6f;
            vol.radial = -0.4f;
            vol.y = ps == _fire ? 4.5f : 3f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = ps == _fire ? 1.5f : 2.2f;
            sh.rotation = new Vector3(90f, 0f, 0f);
            ps.transform.position = _center;
        }
        // Blood spurts at about chest height above the victim's position.
        _blood.transform.position = _victimPos + Vector3.up * 1f;
        var dustShape = _dust.shape;
        dustShape.shapeType = ParticleSystemShapeType.Circle;
        // The dust ring's radius (4.5) reaches past the totems standing at 3.8.
        dustShape.radius = Totems;
        dustShape.rotation = new Vector3(90f, 0f, 0f);
        _dust.transform.position = _center;

        // The rumble source exists only if the sound bank holds that clip; Play checks it for null
        // before starting it.
        var rumble = Clip("NC_RUMBLE");
        if (rumble != null)
        {
            _rumble = _root.AddComponent<AudioSource>();
            _rumble.clip = rumble;
            _rumble.volume = 0.9f;
            _rumble.outputAudioMixerGroup = AudioManager.Instance != null ? AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.SFX) : null;
        }
    }

    /// <summary>Un autel de pierre noire surmonté d'un crâne aux yeux brûlés.</summary>
    private Transform Totem(Vector3 at, Quaternion facing)
    {
        // Uses the URP Lit shader if present, otherwise Standard. New materials are made for each
        // totem.
        var stone = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        var black = new Material(stone) { color = new Color(0.12f, 0.1f, 0.1f) };
        var glow = new Material(stone) { color = new Color(0.3f, 0f, 0f) };
        glow.EnableKeyword("_EMISSION");
        glow.SetColor("_EmissionColor", new Color(1f, 0.05f, 0.02f) * 3f);
        var bone = new Material(stone) { color = new Color(0.78f, 0.74f, 0.64f) };

        var root = new GameObject("Totem").transform;
        root.SetParent(_root.transform, false);
        // Placed three units below its ground point; Play lifts it back up.
        root.SetPositionAndRotation(at + Vector3.down * 3f, facing);
        Part(PrimitiveType.Cube, new Vector3(0f, 1.1f, 0f), new Vector3(0.38f, 2.2f, 0.38f), black);
        Part(PrimitiveType.Cube, new Vector3(0f, 0.75f, 0f), new Vector3(1.05f, 0.18f, 0.2f), black);  // collier
        Part(PrimitiveType.Sphere, new Vector3(0f, 2.45f, 0f), new Vector3(0.48f, 0.5f, 0.46f), bone);    // crâne
        Part(PrimitiveType.Cube, new Vector3(-0.1f, 2.48f, 0.21f), new Vector3(0.1f, 0.08f, 0.06f), glow); // œil brûlé
        Part(PrimitiveType.Cube, new Vector3(0.1f, 2.48f, 0.21f), new Vector3(0.1f, 0.08f, 0.06f), glow);
        // Four glowing slashes are stacked 0.42 apart on the front face, alternating between +25
        // and -25 degrees.
        for (int i = 0; i < 4; i++)
            Part(PrimitiveType.Cube, new Vector3(0f, 0.25f + i * 0.42f, 0.2f), new Vector3(0.16f, 0.06f, 0.02f), glow, new Vector3(0f, 0f, i % 2 == 0 ? 25f : -25f));
        return root;

        // Local helper that captures root. Positions and scales are in the totem's local space,
        // and colliders are stripped.
        void Part(PrimitiveType type, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default)
        {
            var p = GameObject.CreatePrimitive(type);
            Destroy(p.GetComponent<Collider>());
            p.transform.SetParent(root, false);
            p.transform.localPosition = pos;
            p.transform.localScale = scale;
            p.transform.localRotation = Quaternion.Euler(euler);
            p.GetComponent<Renderer>().sharedMaterial = m;
        }
    }

    private ParticleSystem Particles(string name, Color color, float size, float life, float speed, float rate, bool glow)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared before being configured, so it starts empty; it is played again at
        // the end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        // World simulation keeps emitted particles where they were born, even though the emitter
        // sits under the root.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Lifetime and size are each random between 60% and 100% of the given value.
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
        main.startSpeed = speed;
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
        main.startColor = color;
        main.maxParticles = 1500;
        var emission = ps.emission;
        // Nothing is emitted until Emit sets a rate or Burst spawns particles directly.
        emission.rateOverTime = 0f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        // Alpha rises from 0 to 1 over the first 15% of each particle's life, then falls back to
        // 0. Glowing systems shift from white to orange-red.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(glow ? new Color(1f, 0.3f, 0.2f) : Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.material = new Material(Shader.Find("Sprites/Default")) { mainTexture = SoftDot(), renderQueue = 3150 };
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
        return ps;
    }

    /// <summary>Un point doux — des étincelles carrées n'ont jamais été une cinématique.</summary>
    private static Texture2D SoftDot()
    {
        // Built on first use only; it is not under the root, so it survives End.
        if (_dot != null) return _dot;
        _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // d is the texel's distance from the texture centre on a -1..1 scale. Texel
                // (16,16) gives d ≈ 0.044 and alpha ≈ 0.91. Texel (0,16) gives d ≈ 0.97 and alpha
                // ≈ 0.001. The corners, beyond 1, clamp to 0.
                float d = new Vector2((x + 0.5f) / 32f * 2f - 1f, (y + 0.5f) / 32f * 2f - 1f).magnitude;
                float a = Mathf.Clamp01(1f - d);
                _dot.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
            }
        _dot.Apply();
        return _dot;
    }

    // --------------------------------------------------------------- minuterie

    private void Play(float t)
    {
        // Sons — un seul déclenchement par marque, rattrapé si le tick est raté.
        if (Crossed(Stab, t)) Sfx("NC_STAB", 1f);
        if (Crossed(Pray, t)) Sfx("NC_PRAY", 0.9f);
        // The rumble starts when the totems begin to rise.
        if (Crossed(Totems, t) && _rumble != null) _rumble.Play();
        // Strike also raises the flash to full; it decays further down this method.
        if (Crossed(Strike, t)) { Sfx("NC_THUNDER", 1f); Sfx("NC_SACRIFICE", 0.8f); _flash = 1f; }
        if (Crossed(Rise, t)) Sfx("NC_FIRE", 1f);
        if (Crossed(Howl, t)) Sfx("NC_ROAR", 1f);

        // La pulsation du sacrifice.
        if (Crossed(Stab, t)) Burst(_blood, 60);
        if (Crossed(Fall, t)) MakeCorpse();
        if (_corpse != null)
        {
            // The body tips over 0.55 s after Fall. Squaring the value makes the tip accelerate:
            // halfway through it has turned 22.5 degrees, not 45.
            float fall = Mathf.Clamp01((t - Fall) / 0.55f);
            _corpse.transform.rotation = Quaternion.LookRotation(_forward) * Quaternion.Euler(-90f * fall * fall, 0f, 0f);
            // Le corps ne demeure pas : après l'éclair, il rétrécit puis disparaît.
            if (t > Strike)
            {
                // Shrinks linearly over 1.2 s, which is Fall reused as a duration. At t = 12.6 the
                // body is at half size; at 13.2 it is destroyed.
                float gone = Mathf.Clamp01((t - Strike) / Fall);
                _corpse.transform.localScale = Vector3.one * (1f - gone);
                if (gone >= 1f) { Destroy(_corpse); _corpse = null; }
            }
        }

        // Le cercle — il s'ouvre, tourne et pulse entre rouge et orange.
        float draw = Mathf.Clamp01((t - CircleIn) / 4f);
        _circle.transform.rotation = Quaternion.Euler(90f, t * (20f + 60f * draw), 0f);
        _circle.transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 5.46f, Mathf.SmoothStep(0f, 1f, draw));
        // PingPong swings between red and orange and back about every 2.9 s. The sine wobbles
        // alpha between 60% and 100% of draw.
        var rim = Color.Lerp(new Color(1f, 0.1f, 0.05f), new Color(1f, 0.45f, 0.1f), Mathf.PingPong(t * 0.7f, 1f));
        rim.a = draw * (0.8f + 0.2f * Mathf.Sin(t * 6f));
        _circleMat.color = rim;
        // The light sums three terms. The circle adds up to 3. After Rise, a Perlin flicker adds
        // between 4 and 7. The flash adds up to 25. Example: at t = 13 with the flash spent,
        // intensity is about 7 to 10.
        _light.intensity = draw * 3f + (t > Rise ? 4f + Mathf.PerlinNoise(t * 9f, 0f) * 3f : 0f) + _flash * 25f;
        _light.color = t > Rise ? new Color(1f, 0.45f, 0.1f) : new Color(1f, 0.12f, 0.05f);

        // Les totems montent de terre.
        for (int i = 0; i < _totems.Count; i++)
        {
            // Each totem starts 0.45 s after the previous one and rises over 1.6 s. The sixth (i =
            // 5) is fully up at 4.5 + 2.25 + 1.6 = 8.35 s.
            float u = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - Totems - i * 0.45f) / 1.6f));
            var totem = _totems[i];
            Vector3 p = totem.position;
            // Ground is re-sampled each frame from the circle's height at the totem's x and z. A
            // random ±0.03 jolt is added only while the totem is moving.
            float rest = Ground(new Vector3(p.x, _center.y, p.z)).y;
            totem.position = new Vector3(p.x, rest - 3f + 3f * u + (u < 1f && u > 0f ? Random.Range(-0.03f, 0.03f) : 0f), p.z);
        }

        // La magie terrestre.
        Emit(_dust, t > Totems && t < 8.5f ? 45f : 0f);
        Emit(_embers, t > Strike - 4f ? (t > Rise ? 140f : 40f) : 0f);
        Emit(_fire, t > Rise && t < 20f ? 260f : 0f);
        Emit(_smoke, t > Rise && t < 20.5f ? 40f : 0f);

        // L'éclair — venu du ciel jusqu'au centre du cercle.
        if (Crossed(Strike, t)) MakeBolt();
        if (_bolt != null)
        {
            // Visible for only 0.45 s after the strike. Repeat(t·22) cycles about 22 times a
            // second, and the bolt shows for the last 70% of each cycle, which gives the flicker.
            // It stays hidden until it is destroyed at Rise.
            bool lit = t < Strike + 0.45f && Mathf.Repeat(t * 22f, 1f) > 0.3f;
            _bolt.SetActive(lit);
            if (t > Rise) { Destroy(_bolt); _bolt = null; }
        }
        // Decayed after the light has used it, so the strike frame gets the full spike.
        _flash = Mathf.Max(0f, _flash - Time.deltaTime * 2.5f);

        // La bête.
        if (Crossed(Rise, t)) _beast = Visuals.MakeRig(_root.transform);
        if (_beast != null)
        {
            // The rig rises over 4.7 s, from 2.245 below the centre to 1.155 above it.
            float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - Rise) / 4.7f));
            var root = _beast.Go.transform;
            root.position = _center + Vector3.up * (-2.245f + 3.4f * up);
            float face = Mathf.Lerp(200f, 0f, up);   // du dos (où il n'y a personne) à celui du nécromancien
            root.rotation = Quaternion.LookRotation(_forward) * Quaternion.Euler(0f, face, 0f);
            // Le hurlement : la tête et les poings vers le ciel.
            float roar = Mathf.Clamp01((t - Howl) / 0.6f) * Mathf.Clamp01((20.7f - t) / 0.6f);
            float shake = roar * Mathf.Sin(t * 40f) * 4f;
            // Roaring raises both arms 120 degrees, spreads them 25 degrees and trembles them ±4
            // degrees in opposite directions. When not roaring, they sway gently by ±6 degrees.
            _beast.ArmL.localRotation = Quaternion.Euler(-120f * roar + shake + Mathf.Sin(t * 2f) * 6f * (1f - roar), 0f, -25f * roar);
            _beast.ArmR.localRotation = Quaternion.Euler(-120f * roar - shake + Mathf.Sin(t * 2f + 1f) * 6f * (1f - roar), 0f, 25f * roar);
            // Leans the whole body back 18 degrees at the peak of the roar.
            root.rotation = root.rotation * Quaternion.Euler(-18f * roar, 0f, 0f);
        }
    }

    /// <summary>Le corps de la victime — une copie figée de son PROPRE modèle, pas un bloc de couleur.</summary>
    private void MakeCorpse()
    {
        if (_victim == null) return;
        SkinnedMeshRenderer best = null;
        // Includes inactive children and keeps the skinned renderer whose mesh has the most
        // vertices, taken to be the main body.
        foreach (var r in _victim.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (r.sharedMesh != null && (best == null || r.sharedMesh.vertexCount > best.sharedMesh.vertexCount)) best = r;
        // The live model is hidden even if no mesh was found, so the victim disappears either way.
        _victim.ShowThirdPersonModels(false);
        if (best == null) return;
        var mesh = new Mesh();
        best.BakeMesh(mesh, true);  // la pose du moment, pas l'os au repos : il tombe DEBOUT, comme il l'était
        _corpse = new GameObject("SacrificeCorpse");
        _corpse.transform.SetParent(_root.transform, false);
        _corpse.transform.position = _victimPos;
        var body = new GameObject("Body");
        body.transform.SetParent(_corpse.transform, false);
        // BakeMesh a déjà appliqué la pose et l'échelle
        body.transform.position = best.transform.position;
        body.transform.rotation = best.transform.rotation;
        body.transform.localScale = Vector3.one;
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        // The corpse shares the victim's materials instead of copying them.
        body.AddComponent<MeshRenderer>().sharedMaterials = best.sharedMaterials;
    }

    /// <summary>L'éclair : deux filaments lumineux, du blanc au rouge, tordus, qui frappent le cercle.</summary>
    private void MakeBolt()
    {
        _bolt = new GameObject("Lightning");
        _bolt.transform.SetParent(_root.transform, false);
        // Two strands, one thick and one thin. Each starts near white and ends red.
        for (int strand = 0; strand < 2; strand++)
        {
            var line = new GameObject("Bolt" + strand).AddComponent<LineRenderer>();
            line.transform.SetParent(_bolt.transform, false);
            line.material = new Material(Shader.Find("Sprites/Default"));
            line.startColor = new Color(1f, 0.95f, 0.95f);
            line.endColor = new Color(1f, 0.25f, 0.15f);
            line.startWidth = strand == 0 ? 0.55f : 0.25f;
            line.endWidth = strand == 0 ? 0.3f : 0.12f;
            line.positionCount = 16;
            // The top sits 70 units above the circle, offset by up to 8 units sideways.
            Vector3 top = _center + Vector3.up * 70f + new Vector3(Random.Range(-8f, 8f), 0f, Random.Range(-8f, 8f));
            for (int i = 0; i < 16; i++)
            {
                // The 16 points are spaced evenly from top to centre. Only interior points are
                // pushed sideways, by up to ±2.5 units, less toward the ground (factor 1 − 0.6f),
                // so the bolt lands exactly on the centre.
                float f = i / 15f;
                Vector3 p = Vector3.Lerp(top, _center, f);
                if (i > 0 && i < 15) p += new Vector3(Random.Range(-2.5f, 2.5f), 0f, Random.Range(-2.5f, 2.5f)) * (1f - f * 0.6f);
                line.SetPosition(i, p);
            }
        }
        // The impact throws embers and dust in one burst.
        Burst(_embers, 200);
        Burst(_dust, 80);
    }

    // --------------------------------------------------------------- caméra

    /// <summary>La caméra de la cinématique — elle enchaîne les plans du rite, avec fondus et tremblements.</summary>
    private void PlaceCamera(Camera cam)
    {
        var s = Ritual.State;
        // The time is recomputed here because the camera hook runs in LateUpdate, outside Update.
        // It is 0 if the state is gone.
        float t = s != null ? Ritual.Now(s) - s.CineStart : 0f;
        // Horizontal axis perpendicular to _forward. A _forward of (0,0,1) gives (1,0,0).
        Vector3 side = Vector3.Cross(Vector3.up, _forward);
        Vector3 mid = (_necroPos + _victimPos) / 2f;
        Shot a = ShotAt(t, mid, side);
        // ShotBlend rises from 0 to 1 during the 0.8 s before each cut, blending the camera toward
        // the shot Stab seconds ahead. Example: at t = 2.1 the blend is (2.1 − 1.7) / 0.8 = 0.5,
        // halfway to ShotAt(2.9).
        Shot b = ShotAt(t + Stab, mid, side);   // l'image d'après — pour la coupe
        float cut = Mathf.SmoothStep(0f, 1f, ShotBlend(t));
        Vector3 pos = Vector3.Lerp(a.Pos, b.Pos, cut);
        Vector3 look = Vector3.Lerp(a.Look, b.Look, cut);
        // Le tremblement de la souffrance, du foudroiement et du hurlement.
        float shake = Mathf.Clamp01((t - Totems) / 7f) * 0.25f
                    + (t > Strike && t < Strike + Fall ? 0.9f * (1f - (t - Strike) / Fall) : 0f)
                    + (t > Howl && t < Howl + 2.5f ? 0.55f : 0f)
                    + (t > Rise && t < Howl ? 0.15f : 0f);
        // Perlin noise minus 0.5 gives an offset between roughly -0.5 and 0.5 on each axis, scaled
        // by shake. Each axis uses a different rate so they do not move together.
        Vector3 jitter = new Vector3(
            Mathf.PerlinNoise(t * 17f, 0f) - 0.5f,
            Mathf.PerlinNoise(0f, t * 19f) - 0.5f,
            Mathf.PerlinNoise(t * 13f, t * 7f) - 0.5f) * shake;
        // The same jitter moves the camera by up to 0.6 × shake and tilts it by up to 8 or 10
        // degrees × shake.
        cam.transform.position = pos + jitter * 0.6f;
        cam.transform.rotation = Quaternion.LookRotation((look - pos).normalized, Vector3.up)
            * Quaternion.Euler(jitter.y * 8f, jitter.x * 8f, jitter.z * 10f);
    }

    /// <summary>
    /// Camera position and the point it aims at.
    /// </summary>
    private struct Shot { public Vector3 Pos, Look; }

    /// <summary>
    /// Chooses a shot by time band: before 2.5 s, before 7.5 s, before 12 s, before 17.5 s, then
    /// the final shot.
    /// </summary>
    private Shot ShotAt(float t, Vector3 mid, Vector3 side)
    {
        Vector3 up = Vector3.up;
        if (t < Pray)   // l'ombre qui prononce — un travelling autour
        {
            // Orbits the midpoint between necromancer and victim at 10 degrees per second, from 35
            // degrees, 5.5 units out and 2.4 up.
            float ang = 35f + t * 10f;
            return new Shot { Pos = mid + Quaternion.Euler(0f, ang, 0f) * side * 5.5f + up * 2.4f, Look = mid + up * 1.1f };
        }
        if (t < 7.5f)   // un recul lent face au nécromancien
        {
            // f goes from 0 to 1 between 2.5 s and 7.5 s while the camera backs away from 2.6 to 5
            // units and climbs. Adding side offsets the camera from the necromancer's front.
            float f = (t - Pray) / 5f;
            Vector3 dir = (_forward + side * 0.6f).normalized;
            return new Shot { Pos = _necroPos + dir * Mathf.Lerp(2.6f, 5f, f) + up * Mathf.Lerp(1.7f, 2.6f, f), Look = _necroPos + up * 1.4f };
        }
        if (t < Strike)   // le pivot autour du cercle
        {
            // Orbits 9 units out and 6 up at 12 degrees per second, counted from Totems. The shot
            // opens at 36 degrees (t = 7.5) and ends at 90 (t = 12).
            float ang = (t - Totems) * 12f;
            return new Shot { Pos = _center + Quaternion.Euler(0f, ang, 0f) * (_forward * 9f) + up * 6f, Look = _center + up * 0.8f };
        }
        if (t < Howl)   // la transformation au ras de la bête
        {
            // Low sweep from -20 to +20 degrees between 12 s and 17.5 s. The aim rises from 0.5 to
            // 2.6 with the emerging beast.
            float f = (t - Strike) / 5.5f;
            return new Shot { Pos = _center + Quaternion.Euler(0f, -20f + 40f * f, 0f) * (_forward * 7f) + up * 0.7f, Look = _center + up * Mathf.Lerp(0.5f, 2.6f, f) };
        }
        {   // le hurlement, contre-plongée
            // Pushes in from 6 to 3.4 units over 1.5 s while looking up at the beast.
            float f = Mathf.Clamp01((t - Howl) / 1.5f);
            return new Shot { Pos = _center + _forward * Mathf.Lerp(6f, 3.4f, f) + up * Mathf.Lerp(1.6f, 2.3f, f), Look = _center + up * 2.4f };
        }
    }

    /// <summary>Le degré de fondu vers l'image d'après, aux coupes du rite.</summary>
    private static float ShotBlend(float t)
    {
        // The crossfade windows are each 0.8 s wide and do not overlap, so at most one mark
        // matches.
        foreach (float mark in new[] { Pray, 7.5f, Strike, Howl })
            if (t > mark - Stab && t < mark) return (t - (mark - Stab)) / Stab;
        return 0f;
    }

    private void OnGUI()
    {
        // Runs whether or not the scene is playing, so the title can still show after it ends.
        float W = Screen.width, H = Screen.height;
        if (_running)
        {
            var s = Ritual.State;
            float t = s != null ? Ritual.Now(s) - s.CineStart : 0f;
            // Each bar grows to 11% of the screen height over the first 0.6 s, and shrinks over
            // the last 0.6 s before NecroState.CinematicSeconds.
            float band = Mathf.Clamp01(t / 0.6f) * Mathf.Clamp01((NecroState.CinematicSeconds - t) / 0.6f) * H * 0.11f;
            GUI.color = Color.black;
            // The white texture takes on the colour set in GUI.color, which makes the bars black.
            GUI.DrawTexture(new Rect(0f, 0f, W, band), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0f, H - band, W, band), Texture2D.whiteTexture);
            if (_flash > 0f)
            {
                GUI.color = new Color(1f, 0.92f, 0.9f, _flash);
                GUI.DrawTexture(new Rect(0f, 0f, W, H), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }

        // Le titre d'après.
        float left = _titleUntil - Time.time;
        if (left <= 0f || _title == null) return;
        // Styles are made inside OnGUI because GUI.skin can only be read there. Font sizes are
        // fixed from the screen height at first use.
        if (_titleStyle == null)
        {
            _titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(H / 11f), fontStyle = FontStyle.Bold };
            _subStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(H / 32f), fontStyle = FontStyle.Italic };
        }
        // Fades in over the first 0.3 s and out over the last second. Example: 4.85 s left gives
        // 0.15 / 0.3 = 0.5.
        float a = Mathf.Clamp01(left / 1f) * Mathf.Clamp01((5f - left) / 0.3f);
        var rect = new Rect(0f, H * 0.34f, W, H * 0.16f);
        GUI.color = new Color(0f, 0f, 0f, 0.8f * a);
        // Dark copy offset 4 pixels, drawn first as a drop shadow.
        GUI.Label(new Rect(rect.x + 4f, rect.y + 4f, rect.width, rect.height), _title, _titleStyle);
        GUI.color = new Color(_titleColor.r, _titleColor.g, _titleColor.b, a);
        GUI.Label(rect, _title, _titleStyle);
        GUI.color = new Color(1f, 0.9f, 0.85f, a);
        // The subtitle sits just under the title band, overlapping it by 1% of the screen height.
        GUI.Label(new Rect(0f, rect.yMax - H * 0.01f, W, H * 0.06f), _subtitle, _subStyle);
        GUI.color = Color.white;
    }

    // --------------------------------------------------------------- aides

    private bool Crossed(float mark, float t) => _lastT < mark && t >= mark;

    /// <summary>
    /// Sets a continuous emission rate; 0 stops new particles while existing ones finish their
    /// lives.
    /// </summary>
    private static void Emit(ParticleSystem ps, float rate)
    {
        if (ps == null) return;
        var e = ps.emission;
        e.rateOverTime = rate;
    }

    private static void Burst(ParticleSystem ps, int count)
    {
        if (ps == null) return;
        // Burst particles are placed on the system's shape and briefly get a random start speed
        // between 1.5 and 5. The speed is reset to 0 afterwards, so continuous emission only
        // drifts through velocityOverLifetime.
        var p = new ParticleSystem.EmitParams { applyShapeToPosition = true };
        var main = ps.main;
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 5f);
        ps.Emit(p, count);
        main.startSpeed = 0f;
    }

    private static Vector3 Ground(Vector3 p)
    {
        // Casts from 3 units above the point down 12 units, on all layers and ignoring triggers,
        // so it finds ground from 3 above to 9 below. If nothing is hit, the point is returned
        // unchanged.
        if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 12f, ~0, QueryTriggerInteraction.Ignore))
            return hit.point;
        return p;
    }

    private static void Sfx(string clip, float volume)
    {
        // Any exception from playback is swallowed, so the rest of Play still runs that frame.
        try { AudioManager.Play(clip, AudioManager.MixerTarget.SFX, volume, 1f); }
        catch { }
    }

    private static AudioClip Clip(string key)
    {
        // Returns null if the manager, its sound bank, the dictionary or the key is absent.
        var bank = AudioManager.Instance != null ? AudioManager.Instance.soundBank : null;
        return bank != null && bank.dictionary != null && bank.dictionary.TryGetValue(key, out var c) ? c : null;
    }
}
