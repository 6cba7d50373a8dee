/*
 * Runs a scripted cinematic for a hunt alert and then shows a shelter countdown, all driven by
 * Plugin.WarnTime. Each frame, Update starts the scene when WarnTime enters the window [0,
 * CineSeconds) before 2 s, and ends it when WarnTime leaves that window. While the scene runs,
 * Play fires one-shot sound and effect cues and opens the rift. The LateUpdate hook set up by
 * Install hands the camera to PlaceCamera instead of the game. Begin builds a tree of temporary
 * objects under _root that Clear destroys; after the scene the rift stays open until Plugin.Riding
 * or the end of the alert closes it, while OnGUI draws the overlays.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using LycansMod;
using LycansMods.Shared;
using T = LycansMods.Shared.Translations;
using Log = LycansMods.Shared.Log;

namespace LycansMod.WildHuntMod;

/// <summary>
/// « La Lune des Chasseurs » — la Chasse Sauvage.
///
///  1 s    : le cor.
///  2–4 s  : une déchirure bleue s'ouvre à 20 m dans le ciel.
///  5 s    : attaque 1, la caméra plonge vers les cavaliers.
///  8 s    : le cri.
///  10 s   : attaque 2 ; le givre déferle au ras du sol.
/// </summary>
internal sealed class HuntCinematic : MonoBehaviour
{
    public const float Burst = 5f;

    /// <summary>
    /// World centre of the rift, RiftHeight above the grounded start point. It reads Vector3.zero
    /// with no instance, and (0, 20, 0) before the first Begin, because _from is still zero then.
    /// </summary>
    public static Vector3 RiftPosition =>
        _instance != null ? _instance._from + Vector3.up * RiftHeight : Vector3.zero;

    /// <summary>Hauteur à laquelle la Chasse débouche du ciel.</summary>
    private const float RiftHeight = 20f;

    /// <summary>Rayon de l'anneau de la déchirure.</summary>
    private const float RiftRadius = 7f;

    /// <summary>
    /// Set by Install; the camera hook and RiftPosition can only see the cinematic through this
    /// field.
    /// </summary>
    private static HuntCinematic _instance;

    /// <summary>
    /// True from Begin to End; while it is set, the camera hook skips the game's own camera code.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Recomputed in Begin: grounded start, horizontal unit travel direction, its horizontal
    /// perpendicular, and the grounded midpoint between start and end.
    /// </summary>
    private Vector3 _from, _dir, _side, _center;

    /// <summary>
    /// Owns every object the scene builds, so destroying it removes them all; null means nothing is
    /// built.
    /// </summary>
    private GameObject _root;
    private Transform _rift;
    private Material _riftMat;
    private Light _riftLight;
    private ParticleSystem _ring;
    private ParticleSystem _frost;
    /// <summary>
    /// References to the four bolt renderers under _root; Clear empties the list so it does not
    /// keep destroyed objects.
    /// </summary>
    private readonly List<LineRenderer> _bolts = new List<LineRenderer>();
    /// <summary>
    /// Openness from 0 to 1; AnimateRift turns it into scale, colour alpha, emission, light
    /// intensity and ring emission rate.
    /// </summary>
    private float _riftOpen;

    /// <summary>
    /// WarnTime from the previous Play call, used by Cue to detect crossings; -1 lets a cue already
    /// passed on the first frame fire once.
    /// </summary>
    private float _lastT = -1f;
    /// <summary>
    /// Both decay in Update: shake at 1.5 per second (1.0 is gone in about 0.67 s), flash at 2 per
    /// second (0.6 is gone in 0.3 s).
    /// </summary>
    private float _shake;
    private float _flash;
    /// <summary>
    /// Time.time at which the title disappears, set 4 s after End.
    /// </summary>
    private float _titleUntil;
    private bool _sheltered;

    /// <summary>
    /// Time.time of the first frame after the scene where Riding was seen; -1 means the closing
    /// countdown has not started.
    /// </summary>
    private float _closeAt = -1f;
    /// <summary>
    /// Built on the first OnGUI call, where GUI.skin is usable; font sizes come from the screen
    /// height at that moment.
    /// </summary>
    private GUIStyle _titleStyle, _subStyle;
    /// <summary>
    /// One radial dot texture, created once and shared by every particle material.
    /// </summary>
    private static Texture2D _dot;

    /// <summary>
    /// Must run before the camera hook can do anything, since the hook reads _instance.
    /// </summary>
    public static void Install(GameObject host)
    {
        _instance = host.AddComponent<HuntCinematic>();
        // The original LateUpdate is skipped completely during the scene, so nothing from the
        // game's own camera logic mixes with PlaceCamera.
        On.LocalCameraHandler.LateUpdate += (orig, self) =>
        {
            // Pendant la scène, on remplace toute la prise de vue de la partie :
            // la position ET la rotation sont posées par la cinématique.
            if (_instance != null && _instance._running
                && self != null && self.LocalCamera != null)
            {
                _instance.PlaceCamera(self.LocalCamera);
            }
            else
            {
                orig(self);
                // Le séisme va dans la prise de vue de la vraie partie.
                if (self != null) Hunt.ShakeCamera(self.LocalCamera);
            }
        };
    }

    private void Update()
    {
        // A negative value counts as outside the window.
        float t = Plugin.WarnTime;
        bool inWindow = t >= 0f && t < Plugin.CineSeconds;

        // The start is limited to t < 2, so a window first seen at t = 3 starts no scene at all,
        // and no cue is missed.
        if (inWindow && !_running && t < 2f) Begin();
        else if (!inWindow && _running) End();

        // _lastT is stored after Play, so the next Cue compares the new time with this frame's
        // time.
        if (_running) { Play(t); _lastT = t; }

        if (_root != null && !_running)
        {
            // Après la scène, la déchirure reste ouverte, puis se referme dès que
            // la Chasse part ou que l'alerte est finie.
            if (Plugin.Riding && _closeAt < 0f) _closeAt = Time.time;
            // Once the alert is over and the Hunt is not riding, the rift closes at once.
            bool closing = !Plugin.Riding && t < 0f;
            // When riding starts, openness falls linearly over 2.5 s: 1.25 s after _closeAt it is
            // 1 - 1.25 / 2.5 = 0.5. Before that it stays fully open.
            _riftOpen = closing ? 0f
                      : _closeAt > 0f ? Mathf.Clamp01(1f - (Time.time - _closeAt) / 2.5f)
                      : 1f;
            AnimateRift();
            // A fully closed rift is destroyed, which sets _root to null and stops this block.
            if (_riftOpen <= 0f) Clear();
        }

        // Feedback : le joueur est-il à l'abri ?
        PlayerController p = PlayerController.Local;
        // Any collider within 15 m straight up from 2 m above the player's feet counts as a roof;
        // all layers are tested and triggers are ignored.
        _sheltered = p != null && Physics.Raycast(
            p.transform.position + Vector3.up * 2f, Vector3.up, 15f,
            ~0, QueryTriggerInteraction.Ignore);

        // Both effects fade toward zero even while the scene is not running, so a flash set by End
        // still fades out.
        _shake = Mathf.MoveTowards(_shake, 0f, Time.deltaTime * 1.5f);
        _flash = Mathf.MoveTowards(_flash, 0f, Time.deltaTime * 2f);
    }

    // ===================================================================
    //  Cycle de vie
    // ===================================================================

    private void Begin()
    {
        // Removes any rift still open from an earlier alert before the new one is built.
        Clear();
        _running = true;
        // Resetting these lets the cues fire again and restarts the post-scene closing logic.
        _lastT = -1f;
        _closeAt = -1f;

        _from = Ground(Plugin.Start);
        Vector3 end = Plugin.End;
        // The direction is flattened so the camera path and the rift's facing stay horizontal.
        _dir = end - Plugin.Start; _dir.y = 0f;
        // If start and end are almost the same point (squared length 0.1 or less, about 0.32 m),
        // world forward is used instead of normalizing a near-zero vector.
        _dir = _dir.sqrMagnitude > 0.1f ? _dir.normalized : Vector3.forward;
        // Up × dir gives the horizontal right side; for dir (0, 0, 1) it gives (1, 0, 0).
        _side = Vector3.Cross(Vector3.up, _dir);
        _center = Ground((Plugin.Start + end) * 0.5f);

        _root = new GameObject("WildHuntCinematic");
        BuildRift();
        BuildFrost();

        // On allume les modèles à la troisième personne du joueur pour la durée
        // de la scène, puis on les repose quand elle se termine.
        PlayerController p = PlayerController.Local;
        if (p != null && !p.IsDead) p.ShowThirdPersonModels(true);

        Log.Info("[WildHunt] Cinématique « L'Appel du Cor ».");
    }

    private void End()
    {
        _running = false;
        PlayerController p = PlayerController.Local;
        // The model is hidden again only while the player, its Object and IsValid all hold and the
        // player is alive.
        if (p != null && p.Object != null && p.Object.IsValid && !p.IsDead)
            p.ShowThirdPersonModels(false);
        // The title then shows for 4 s, under a flash of 0.6 that fades within 0.3 s.
        _titleUntil = Time.time + 4f;
        _flash = 0.6f;
    }

    private void Clear()
    {
        // _rift, _ring and the other references are not reset; after Destroy they compare equal to
        // null in Unity, which is what AnimateRift's guard relies on.
        if (_root != null) Destroy(_root);
        _root = null;
        _bolts.Clear();
        _riftOpen = 0f;
    }

    // ===================================================================
    //  Séquence (cinématique uniquement : caméra et FX — le séisme arrive via
    //  Hunt.ShakeCamera, dans la prise de vue de la vraie partie)
    // ===================================================================

    private bool Cue(float t, float at) => _lastT < at && t >= at;

    /// <summary>
    /// Cue fires once when t crosses its time between two frames: with _lastT 4.98 and t 5.01, the
    /// cue at 5 fires and no later frame fires it again.
    /// </summary>
    private void Play(float t)
    {
        if (Cue(t, 1f)) Sfx("HUNT_HORN", 1f, 1f);

        if (Cue(t, 2f))
        {
            Sfx("HUNT_RIFT", 1f, 1f);
            _shake = 0.3f;
        }
        if (Cue(t, 5f))                                      // première attaque
        {
            // The same horn as at 1 s at 0.75 pitch, so it plays lower and longer, and Sfx keeps
            // it alive longer.
            Sfx("HUNT_HORN", 1f, 0.75f);
            _flash = 0.35f;
            _shake = 0.5f;
        }
        if (Cue(t, 8f)) Sfx("HUNT_SCREAM", 1f, 1f);
        if (Cue(t, 10f))                                     // seconde attaque
        {
            Sfx("HUNT_ATTACK2", 1f, 0.8f);
            _shake = 1.0f;
            _flash = 0.5f;
            if (_frost != null)
            {
                // The frost burst starts 0.3 m above the grounded start point; its emission rate
                // is zero, so this Emit is its only source.
                _frost.transform.position = _from + Vector3.up * 0.3f;
                _frost.Emit(900);
            }
        }

        // Openness is 0 before 2 s and 1 from 4.5 s on. At t = 3.25, (3.25 - 2) / 2.5 = 0.5, and
        // SmoothStep keeps 0.5.
        _riftOpen = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 2f) / 2.5f));
        AnimateRift();
    }

    private void AnimateRift()
    {
        // Returns when nothing is built or the rift was destroyed by Clear.
        if (_rift == null) return;
        float open = _riftOpen;

        _rift.position = _from + Vector3.up * RiftHeight;
        // Local z points along the travel direction, so the flat disc faces the path, and it spins
        // 40 degrees per second around that axis.
        _rift.rotation = Quaternion.LookRotation(_dir) *
                         Quaternion.Euler(0f, 0f, Time.time * 40f);
        // The floor keeps the scale from reaching exactly zero.
        _rift.localScale = Vector3.one * Mathf.Max(0.001f, open);

        // The pulse swings between 0.6 and 1.0 and scales emission and light together.
        float pulse = 0.8f + 0.2f * Mathf.Sin(Time.time * 6f);
        _riftMat.SetColor("_BaseColor", new Color(0.7f, 0.9f, 1f, 0.75f * open));
        _riftMat.SetColor("_EmissionColor", Cold * (4f * open * pulse));
        _riftLight.intensity = 8f * open * pulse;
        ParticleSystem.EmissionModule em = _ring.emission;
        em.rateOverTime = 260f * open;

        foreach (LineRenderer bolt in _bolts)
        {
            // Bolts appear only once the rift is over 30 % open; each one shows on about 35 % of
            // frames and gets a new random shape each time, which makes it flicker.
            bool fires = open > 0.3f && Random.value < 0.35f;
            bolt.enabled = fires;
            if (!fires) continue;
            // The endpoints lie in the rift's local XY plane (z = 0), within 5.6 m of the centre.
            // Positions are local, so the bolts turn and scale with the rift.
            Vector3 a = Random.insideUnitCircle * RiftRadius * 0.8f;
            Vector3 b = Random.insideUnitCircle * RiftRadius * 0.8f;
            for (int i = 0; i < bolt.positionCount; i++)
            {
                // With 7 points, f runs 0, 1/6 … 1; the two endpoints stay fixed and the inner
                // points are shifted by up to 1.2 m.
                float f = i / (float)(bolt.positionCount - 1);
                Vector3 p = Vector3.Lerp(a, b, f)
                          + (Vector3)Random.insideUnitCircle
                          * (i == 0 || i == bolt.positionCount - 1 ? 0f : 1.2f);
                bolt.SetPosition(i, p);
            }
        }
    }

    /// <summary>
    /// Each shot starts exactly where the one before it ends (position and aim at 1.5, 5, 8 and 10
    /// s), so the camera never jumps. SmoothStep clamps its input, so after 12 s the last framing
    /// holds.
    /// </summary>
    private void PlaceCamera(Camera cam)
    {
        // A negative WarnTime is treated as 0 and gives the opening shot.
        float t = Mathf.Max(0f, Plugin.WarnTime);
        Vector3 riftPos = _from + Vector3.up * RiftHeight;

        Vector3 pos, look;
        if (t < 1.5f)
        {
            // The wide opening view is 32 m above the midpoint, 25 m to the side and 10 m behind
            // it; the aim moves 60 % of the way toward the rift by 1.5 s.
            pos = _center + Vector3.up * 32f + _side * 25f - _dir * 10f;
            look = Vector3.Lerp(_center, riftPos,
                Mathf.SmoothStep(0f, 1f, t / 1.5f) * 0.6f);
        }
        else if (t < 5f)
        {
            // La caméra remonte vers la déchirure.
            float f = Mathf.SmoothStep(0f, 1f, (t - 1.5f) / 3.5f);
            pos = Vector3.Lerp(_center + Vector3.up * 32f + _side * 25f - _dir * 10f,
                               _from + _dir * 26f + Vector3.up * 10f + _side * 6f, f);
            look = Vector3.Lerp(Vector3.Lerp(_center, riftPos, 0.6f), riftPos, f);
        }
        else if (t < 8f)
        {
            // PIQUÉ sur les cavaliers qui fondent sur le joueur.
            float f = Mathf.SmoothStep(0f, 1f, (t - 5f) / 3f);
            pos = Vector3.Lerp(_from + _dir * 26f + Vector3.up * 10f + _side * 6f,
                               _from + _dir * 16f + Vector3.up * 3f + _side * 8f, f);
            look = Vector3.Lerp(riftPos, _from + Vector3.up * 2f, f);
        }
        else if (t < 10f)
        {
            // Choc.
            float f = Mathf.SmoothStep(0f, 1f, (t - 8f) / 0.8f);
            // This push-in finishes in 0.8 s, at 8.8 s, and then holds until 10 s.
            pos = Vector3.Lerp(_from + _dir * 16f + Vector3.up * 3f + _side * 8f,
                               _from + _dir * 11f + Vector3.up * 1.2f, f);
            look = Vector3.Lerp(_from + Vector3.up * 2f, _from + Vector3.up * 3.5f, f);
        }
        else
        {
            // Puis la caméra recule doucement le long de la trajectoire.
            float f = Mathf.SmoothStep(0f, 1f, (t - 10f) / 2f);
            pos = Vector3.Lerp(_from + _dir * 11f + Vector3.up * 1.2f,
                               _from + _dir * 30f + Vector3.up * 7f, f);
            look = Vector3.Lerp(_from + Vector3.up * 3.5f,
                                _from + _dir * 10f, f);
        }

        // The shake moves only the position, by up to 0.35 m at full shake; the aim uses the
        // unshaken position, so the view does not turn.
        Vector3 shake = Random.insideUnitSphere * 0.35f * _shake;
        cam.transform.position = pos + shake;
        cam.transform.rotation = Quaternion.LookRotation((look - pos).normalized, Vector3.up);
    }

    // ===================================================================
    //  Construction
    // ===================================================================

    private static readonly Color Cold = new Color(0.6f, 0.85f, 1f);

    /// <summary>La déchirure bleue des contes, à 20 m dans le ciel.</summary>
    private void BuildRift()
    {
        // Every part hangs under this host, which hangs under _root, so Clear removes the whole
        // rift.
        GameObject host = new GameObject("Rift");
        _rift = host.transform;
        _rift.SetParent(_root.transform, false);

        GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // Without its collider, the disc stays out of the all-layer raycasts used for shelter and
        // grounding.
        Destroy(disc.GetComponent<Collider>());
        disc.transform.SetParent(_rift, false);
        // A sphere squashed along local z gives a 14 m disc, twice RiftRadius, only 0.4 m thick.
        disc.transform.localScale = new Vector3(14f, 14f, 1f * 0.4f);
        _riftMat = Transparent();
        disc.GetComponent<Renderer>().sharedMaterial = _riftMat;
        disc.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;

        _ring = Particles(_rift, "Ring", 1.2f, 0.5f, 1.4f,
            new Color(0.75f, 0.92f, 1f, 0.7f));
        ParticleSystem.ShapeModule shape = _ring.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = RiftRadius;
        shape.radiusThickness = 0.1f;
        ParticleSystem.MainModule main = _ring.main;
        // Local simulation replaces the World setting from Particles, so ring particles follow the
        // rift's spin and position.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        // Les particules tournent sur elles-mêmes et filent vers le centre.
        ParticleSystem.VelocityOverLifetimeModule vel = _ring.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        // The particles orbit the disc's axis and drift inward at 1 unit per second, with no
        // straight-line velocity.
        vel.orbitalZ = new ParticleSystem.MinMaxCurve(2.5f);
        vel.radial = new ParticleSystem.MinMaxCurve(-1f);
        vel.x = vel.y = vel.z = new ParticleSystem.MinMaxCurve(0f);

        GameObject lightGo = new GameObject("RiftLight");
        lightGo.transform.SetParent(_rift, false);
        // The light sits 3 m in front of the disc along the travel direction; it stays dark until
        // AnimateRift sets its intensity.
        lightGo.transform.localPosition = Vector3.forward * 3f;
        _riftLight = lightGo.AddComponent<Light>();
        _riftLight.type = LightType.Point;
        _riftLight.color = Cold;
        _riftLight.range = 60f;
        _riftLight.intensity = 0f;

        // One material is shared by all four bolts, each with 7 points, and each is hidden until
        // AnimateRift enables it.
        Material boltMat = new Material(Shader.Find("Sprites/Default"));
        for (int i = 0; i < 4; i++)
        {
            GameObject g = new GameObject("Bolt");
            g.transform.SetParent(_rift, false);
            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.positionCount = 7;
            lr.widthMultiplier = 0.18f;
            lr.material = boltMat;
            lr.startColor = lr.endColor = new Color(0.85f, 0.95f, 1f, 1f);
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.enabled = false;
            _bolts.Add(lr);
        }
    }

    /// <summary>Le givre déferle : une gerbe qui jaillit au ras du sol.</summary>
    private void BuildFrost()
    {
        // Frost particles live between 0.96 and 1.6 s and are 0.4 to 1.1 in size.
        _frost = Particles(_root.transform, "Frost", 1.6f, 0.4f, 1.1f,
            new Color(0.85f, 0.95f, 1f, 0.8f));
        ParticleSystem.EmissionModule em = _frost.emission;
        em.rateOverTime = 0f;
        ParticleSystem.MainModule main = _frost.main;
        // Particles shoot out at 18 to 26 m/s with no gravity; the velocity limit below reduces
        // speed above 4 m/s by the dampen fraction, so the spray slows down over its lifetime.
        main.startSpeed = new ParticleSystem.MinMaxCurve(18f, 26f);
        main.gravityModifier = 0f;
        ParticleSystem.ShapeModule shape = _frost.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 1.5f;
        // Le cercle est couché à l'horizontale, au ras du sol.
        shape.rotation = new Vector3(90f, 0f, 0f);
        ParticleSystem.LimitVelocityOverLifetimeModule lim = _frost.limitVelocityOverLifetime;
        lim.enabled = true;
        lim.dampen = 0.08f;
        lim.limit = 4f;
    }

    /// <summary>
    /// Lifetime is drawn between 60 % and 100 % of life; particles start with no speed and a fixed
    /// size range, and fade in over the first 15 % of their life and out by the end.
    /// </summary>
    private static ParticleSystem Particles(Transform parent, string name,
                                            float life, float sizeMin, float sizeMax,
                                            Color color)
    {
        GameObject host = new GameObject(name);
        host.transform.SetParent(parent, false);
        ParticleSystem ps = host.AddComponent<ParticleSystem>();
        // The system is stopped and cleared while it is set up, then started at the end of this
        // method.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
        main.startColor = color;
        // Room for 3000 particles; each frost burst emits 900.
        main.maxParticles = 3000;

        ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
        fade.enabled = true;
        fade.color = new Gradient
        {
            colorKeys = new[] { new GradientColorKey(Color.white, 0f),
                                new GradientColorKey(Color.white, 1f) },
            alphaKeys = new[] { new GradientAlphaKey(0f, 0f),
                                new GradientAlphaKey(1f, 0.15f),
                                new GradientAlphaKey(0f, 1f) }
        };

        // Each system gets its own material using the shared dot; queue 3100 draws it after the
        // rift disc, whose queue is 3000.
        ps.GetComponent<ParticleSystemRenderer>().material =
            new Material(Shader.Find("Sprites/Default"))
        {
            mainTexture = Dot(),
            renderQueue = 3100
        };
        ps.Play();
        return ps;
    }

    /// <summary>Matériau translucide « Lit » (URP).</summary>
    private static Material Transparent()
    {
        // URP Lit is used when found, otherwise Standard; transparency, alpha blending, no depth
        // writes and emission are set through properties and keywords by hand.
        Material m = new Material(Shader.Find("Universal Render Pipeline/Lit")
                                  ?? Shader.Find("Standard"));
        m.name = "Rift";
        m.SetFloat("_Surface", 1f);          // Transparent
        m.SetFloat("_Blend", 0f);            // Alpha
        m.SetOverrideTag("RenderType", "Transparent");
        m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.EnableKeyword("_EMISSION");
        m.renderQueue = (int)RenderQueue.Transparent;
        return m;
    }

    // ===================================================================
    //  GUI — bandes noires, flash, titre
    // ===================================================================

    private void OnGUI()
    {
        float w = Screen.width, h = Screen.height;
        float t = Plugin.WarnTime;

        if (_running)
        {
            // Cadre glacé : voile bleuté et bandes noires d'entrée / sortie.
            float bars = Mathf.Clamp01(t / 0.6f) * Mathf.Clamp01((Plugin.CineSeconds - t) / 0.6f)
                       * h * 0.11f;
            GUI.color = new Color(0.55f, 0.75f, 1f, 0.12f);
            GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture);
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0f, 0f, w, bars), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0f, h - bars, w, bars), Texture2D.whiteTexture);
        }

        if (_flash > 0f)
        {
            GUI.color = new Color(0.85f, 0.95f, 1f, _flash);
            GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture);
        }
        // The colour is reset so the flash tint does not leak into later GUI drawing.
        GUI.color = Color.white;

        if (_titleStyle == null)
        {
            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.RoundToInt(h / 11f),
                fontStyle = FontStyle.Bold,
                richText = true
            };
            _subStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.RoundToInt(h / 30f),
                fontStyle = FontStyle.Bold,
                richText = true
            };
        }

        float left = _titleUntil - Time.time;
        if (left > 0f)
        {
            // left runs from 4 down to 0: the title fades in during the first 0.3 s, holds, and
            // fades out in the last second. At left = 3.85, alpha is 0.15 / 0.3 = 0.5.
            float a = Mathf.Clamp01(left / 1.0f) * Mathf.Clamp01((4f - left) / 0.3f);
            Shadowed(new Rect(0f, h * 0.3f, w, h * 0.16f),
                     T.Text("LA CHASSE SAUVAGE", "THE WILD HUNT"),
                     _titleStyle, new Color(0.7f, 0.9f, 1f, a), a);
        }

        // Hors scène : le compte à rebours + le feedback d'abri.
        if (!_running && t >= Plugin.CineSeconds && PlayerController.Local != null
            && !PlayerController.Local.IsDead)
        {
            // The ride starts WarnSeconds (20 s) after the horn. At t = 14.2, for example, CeilToInt
            // gives 6 s.
            int sec = Mathf.CeilToInt(Plugin.WarnSeconds - t);
            string info = _sheltered
                ? T.Text("À l'abri ✓  — la Chasse passe dans " + sec + " s",
                         "Sheltered ✓  — the Hunt rides in " + sec + " s")
                : T.Text("Abritez-vous sous un toit !  " + sec + " s",
                         "Take shelter under a roof!  " + sec + " s");
            // Unsheltered text pulses between red and white at 8 radians per second; sheltered
            // text stays green.
            Color c = _sheltered
                ? new Color(0.6f, 1f, 0.7f)
                : Color.Lerp(new Color(1f, 0.45f, 0.4f), Color.white,
                             0.5f + 0.5f * Mathf.Sin(Time.time * 8f));
            Shadowed(new Rect(0f, h * 0.47f, w, h * 0.07f), info, _subStyle, c, 1f);
        }
    }

    /// <summary>
    /// Draws a black copy 3 px down and right at 80 % of alpha, then the text in its own colour;
    /// alpha affects only the shadow, and GUI.color is reset afterward.
    /// </summary>
    private static void Shadowed(Rect r, string text, GUIStyle style,
                                 Color color, float alpha)
    {
        GUI.color = new Color(0f, 0f, 0f, 0.8f * alpha);
        GUI.Label(new Rect(r.x + 3f, r.y + 3f, r.width, r.height), text, style);
        GUI.color = color;
        GUI.Label(r, text, style);
        GUI.color = Color.white;
    }

    // ===================================================================
    //  Helpers
    // ===================================================================

    private static Texture2D Dot()
    {
        // Built once, then reused by every later particle system.
        if (_dot != null) return _dot;
        _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // d is the pixel centre's distance from the texture centre in [-1, 1] space, and
                // alpha is (1 - d) squared. A pixel at (15, 15) has d ≈ 0.044 and alpha ≈ 0.91;
                // corners fall to 0.
                float d = new Vector2((x + 0.5f) / 32f * 2f - 1f, (y + 0.5f) / 32f * 2f - 1f).magnitude;
                float a = Mathf.Clamp01(1f - d);
                _dot.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
            }
        // Apply uploads the pixels set above so the texture can be drawn.
        _dot.Apply();
        return _dot;
    }

    private static Vector3 Ground(Vector3 p)
    {
        // The ray starts 60 m above the point and reaches 60 m below it, so surfaces within that
        // band are found; on a miss, the point is returned unchanged.
        if (Physics.Raycast(p + Vector3.up * 60f, Vector3.down,
                out RaycastHit hit, 120f, ~0, QueryTriggerInteraction.Ignore))
            return hit.point;
        return p;
    }

    /// <summary>Son de la Chasse — via la banque audio du jeu, avec un GameObject
    /// jetable (pitch/volume propres à chaque coup).</summary>
    private void Sfx(string key, float volume, float pitch)
    {
        // The method returns silently when the audio manager, bank, dictionary, key or clip is
        // missing.
        AudioManager.AudioBank bank = AudioManager.Instance != null
            ? AudioManager.Instance.soundBank : null;
        if (bank == null || bank.dictionary == null
            || !bank.dictionary.TryGetValue(key, out AudioClip clip) || clip == null) return;

        GameObject go = new GameObject("HuntSfx");
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.volume = volume;
        src.pitch = pitch;
        // A spatial blend of 0 plays the sound as plain 2D audio, at equal volume wherever the
        // listener is.
        src.spatialBlend = 0f;
        src.outputAudioMixerGroup = AudioManager.Instance.GetMixerGroup(
            AudioManager.MixerTarget.Master);
        src.Play();
        // A lower pitch plays longer, so the lifetime is divided by pitch: a 2 s clip at 0.75
        // gives 2.67 s, plus the 0.2 s margin.
        Destroy(go, clip.length / pitch + 0.2f);
    }
}
