/*
 * Draws the Necromancer mode's visuals on each client from the networked ritual state: a spinning,
 * glowing circle in phase 1, a skinned Beast model in place of the Beast player's body in phase 2,
 * a knife that is held, flying or lying in phases 2 and 4, and an OnGUI hud with the Beast's
 * health, the blood timer and role prompts. Update reads Ritual.State once and derives a phase,
 * which is 0 when the state object isn't valid. It passes that phase to UpdateCircle, UpdateBeast
 * and UpdateKnife, which hide their objects for any phase they don't handle. LateUpdate hides
 * bodies again and animates the Beast after the frame's updates. OnAnnounce is static and turns
 * numbered messages into toasts, while SacrificeBlocked is a static hand-off that the next Update
 * picks up.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace LycansMod.Necromancer
{
    /// The circle, the Beast and the hud, which every client has to see for itself.
    internal sealed class Visuals : MonoBehaviour
    {
        private static Visuals _instance;

        /// <summary>
        /// Built once by BuildCircle and then only shown or hidden; the material and light are
        /// recoloured every frame while the circle is visible.
        /// </summary>
        private GameObject _circle;
        private Material _circleMaterial;
        private Light _circleLight;

        /// <summary>
        /// The player whose body the model currently replaces; UpdateBeast compares it with the
        /// state's Beast to decide whether to rebuild.
        /// </summary>
        private PlayerController _beastPlayer;
        private GameObject _beast;
        private Transform _armL;
        private Transform _armR;
        private Transform _legL;
        private Transform _legR;
        /// <summary>
        /// Static, so the skinned copy made by PrepareBeastMesh is shared by every rig and survives
        /// ClearBeast.
        /// </summary>
        private static Mesh _beastMesh;
        /// <summary>
        /// Previous world position of the Beast player, used by Animate to measure horizontal speed
        /// between frames.
        /// </summary>
        private Vector3 _beastLastPos;
        /// <summary>
        /// Gait angle in radians; it keeps growing and is only read through Mathf.Sin.
        /// </summary>
        private float _walkPhase;
        /// <summary>
        /// Smoothed gait strength from 0 (standing) to 1 (4 m/s or faster) that scales every
        /// walking motion.
        /// </summary>
        private float _walkSpeed;
        private GameObject _knife;
        /// <summary>
        /// World position the knife is drawn at, which trails the networked KnifePos so that
        /// network updates don't make it jump.
        /// </summary>
        private Vector3 _knifeShown;
        /// <summary>
        /// Accumulated tumble angle in degrees for the flying knife.
        /// </summary>
        private float _spin;

        /// <summary>
        /// Height of the Beast root above the player's origin, in the player's local units; Animate
        /// uses it as the base of the bob.
        /// </summary>
        public const float Lift = 1.155f;
        private const float BeastScale = 3f;
        private const float BeastLift = 1.155f;
        /// <summary>
        /// Renderers of the Beast player switched off to show the model; ClearBeast re-enables
        /// them.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        /// <summary>
        /// The local player's own renderers, switched off while they are the Beast; RestoreSelf
        /// re-enables them.
        /// </summary>
        private readonly List<Renderer> _selfHidden = new List<Renderer>();
        /// <summary>
        /// Last phase seen; starting at -1 lets the intro toast fire on the first valid frame in
        /// phase 1.
        /// </summary>
        private int _introPhase = -1;

        public static void Install(GameObject host) => _instance = host.AddComponent<Visuals>();

        /// Why a sacrifice was refused, shown briefly under the Necromancer's prompt.
        public static string SacrificeBlocked;
        /// <summary>
        /// Time and text of the latest refusal; OnGUI shows the text for 0.3 s after it was last
        /// reported, so a refusal reported every frame stays on screen.
        /// </summary>
        private static float _blockedShownAt;
        private static string _blockedText;

        private static NecroState State => Ritual.State;

        private void Update()
        {
            // The static is consumed here, so each report is stamped once with the current frame
            // time and then cleared.
            if (SacrificeBlocked != null)
            {
                _blockedShownAt = Time.time;
                _blockedText = SacrificeBlocked;
                SacrificeBlocked = null;
            }
            var state = State;
            var local = PlayerController.Local;
            bool valid = state != null && state.Object != null && state.Object.IsValid;
            // Phase 0 stands for no ritual and makes all three updaters below hide what they drew.
            int phase = valid ? state.Phase : 0;

            // These run before the early return so that objects are hidden even when the state or
            // the local player is gone.
            UpdateCircle(state, local, phase);
            UpdateBeast(state, phase);
            UpdateKnife(state, local, phase);

            if (!valid || local == null) return;

            // The toast fires only on the transition into phase 1, because _introPhase is
            // overwritten on every valid frame; leaving and re-entering phase 1 shows it again.
            if (phase == 1 && state.Necro == local.Index && _introPhase != 1)
                LycansMods.Shared.ModToast.Show(LycansMods.Shared.Translations.Text(
                    "Tu es le <b><color=#b55ce0>Nécromancien</color></b> : sacrifie un joueur dans ton <b>cercle rouge</b> avant le premier meeting.",
                    "You are the <b><color=#b55ce0>Necromancer</color></b>: sacrifice a player in your <b>red circle</b> before the first meeting."), 9f);
            _introPhase = phase;

            // Throwing is allowed only in the Play game state; the direction is the view camera's
            // forward, and Plugin.RequestThrow takes it from there.
            if (Ritual.HasKnife(local) && GameManager.LocalGameState == GameState.EGameState.Play
                && UnityEngine.Input.GetKeyDown(Plugin.ThrowKey))
            {
                var cam = View();
                if (cam != null) Plugin.RequestThrow(local, cam.transform.forward);
            }
        }

        /// Shown during the ritual only; its colour follows the hour of the day.
        private void UpdateCircle(NecroState s, PlayerController local, int phase)
        {
            // Visible only in phase 1 to a living local player who is either the Necromancer or
            // someone for whom CandleHooks.InLight reports the circle's position as lit.
            bool show = phase == 1
                && local != null && !local.IsDead && (s.Necro == local.Index || LycansMods.Shared.CandleHooks.InLight(s.Circle));
            if (!show)
            {
                if (_circle != null) _circle.SetActive(false);
                return;
            }
            if (_circle == null) BuildCircle();
            _circle.SetActive(true);
            var pos = s.Circle;
            // Bobs within 0.02 of a point 0.06 above the circle centre, one cycle every 2π/1.3 ≈
            // 4.8 s.
            _circle.transform.position = pos + Vector3.up * (0.06f + Mathf.Sin(Time.time * 1.3f) * 0.02f);
            // Yaw only, otherwise it would follow the terrain's slope.
            _circle.transform.rotation = UnityEngine.Quaternion.Euler(90f, Time.time * 28f, 0f);

            var lighting = GameManager.LightingManager;
            // Maps the hour onto 0..1 between 6 and 18, clamped, and falls back to noon (t = 0.5)
            // when the lighting object isn't valid; for example, 9 h gives t = 0.25.
            float t = Mathf.Clamp01(((lighting != null && lighting.Object != null && lighting.Object.IsValid ? lighting.TimeOfDay : 12f) - 6f) /12f);
            // Red to orange over t 0..0.4 and orange to purple over 0.4..0.8; from t 0.8 (after
            // 15.6 h) it flashes between purple and red with a 2/3 s ping-pong. At 9 h the first
            // branch lerps 0.625 of the way to orange.
            Color target = t < 0.4f ? Color.Lerp(new Color(1f, 0.08f, 0.05f), new Color(1f, 0.45f, 0.05f), t / 0.4f)
                : t < 0.8f ? Color.Lerp(new Color(1f, 0.45f, 0.05f), new Color(0.65f, 0.15f, 1f), (t - 0.4f) / 0.4f)
                : Color.Lerp(new Color(0.65f, 0.15f, 1f), new Color(1f, 0.05f, 0.1f), Mathf.PingPong(Time.time * 3f, 1f));
            // Alpha swings between 0.5 and 1.0, and the same sine drives the light between 1.6 and
            // 2.8, so glow and light pulse together about every 1.57 s.
            target.a = 0.75f + 0.25f * Mathf.Sin(Time.time * 4f);
            _circleMaterial.color = target;
            _circleLight.color = target;
            _circleLight.intensity = 2.2f + Mathf.Sin(Time.time * 4f) * 0.6f;
        }

        /// <summary>
        /// Builds the quad once, 2.6 × 2.1 = 5.46 units across, with its collider removed so that
        /// it blocks nothing.
        /// </summary>
        private void BuildCircle()
        {
            _circle = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _circle.name = "NecroCircle";
            Destroy(_circle.GetComponent<Collider>());
            _circle.transform.localScale = Vector3.one *2.6f*2.1f;
            // Sprites/Default multiplies the texture by the material colour, so the white texture
            // takes its colour from UpdateCircle; queue 3100 draws after Unity's default
            // transparent queue of 3000.
            _circleMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = CircleTexture(),
                renderQueue = 3100,
            };
            _circle.GetComponent<Renderer>().sharedMaterial = _circleMaterial;
            _circle.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var light = new GameObject("NecroCircleLight");
            light.transform.SetParent(_circle.transform, false);
            // Under the 90° X rotation, local −z points up, and the offset is scaled by the
            // parent, so the light sits about 0.3 × 5.46 ≈ 1.64 m above the circle.
            light.transform.localPosition = new Vector3(0f, 0f, -0.3f);
            _circleLight = light.AddComponent<Light>();
            _circleLight.type = LightType.Point;
            _circleLight.range = 7f;
        }

        /// Outer ring, two concentric rings with runes, a star (pentagram)
        /// and a dim inner glow.
        internal static Texture2D CircleTexture()
        {
            // Produces only white pixels whose alpha carries the pattern, so the material sets the
            // colour; mipmaps are on and edges clamp.
            const int size = 512;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[size * size];

            // Pentagram points, in texture coordinates.
            var star = new Vector2[5];
            for (int i = 0; i < 5; i++)
            {
                // The first point is at 90°, the top, and the points are 72° apart; radius 0.72
                // puts them on the innermost ring.
                float a = Mathf.PI / 2f + i * 2f * Mathf.PI / 5f;
                star[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.72f;
            }

            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Maps pixel centres into −1..1 on both axes, so r is 0 at the centre and 1 at the
                // middle of each edge.
                var p = new Vector2((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f);
                float r = p.magnitude;
                float angle = Mathf.Atan2(p.y, p.x);
                float a = 0f;

                // Each ring has alpha 1 at its radius, falling linearly to 0 at ± its width.
                a = Mathf.Max(a, Band(r, 0.95f, 0.018f));
                a = Mathf.Max(a, Band(r, 0.86f, 0.012f));
                a = Mathf.Max(a, Band(r, 0.72f, 0.010f));
                if (r > 0.86f && r < 0.95f)
                {
                    float slice = Mathf.Repeat(angle / (2f * Mathf.PI) * 24f, 1f);
                    // Gives each of the 24 angular slices its own value in [0, 1), so that rune
                    // heights differ from slice to slice; Atan2 yields negative slice indices
                    // below the x axis, which still give distinct values.
                    float mark = Mathf.Abs((Mathf.Sin(Mathf.Floor(angle / (2f * Mathf.PI) * 24f) * 12.9898f) * 43758.5453f) % 1f);
                    // A rune fills the middle half of its slice, centred at r 0.905, with
                    // half-height 0.025 × (0.4 + mark), which is between 0.01 and 0.035.
                    if (slice > 0.25f && slice < 0.75f && Mathf.Abs(r - 0.905f) < 0.025f * (0.4f + mark))
                        a = Mathf.Max(a, 0.9f);
                }
                // Sixty ticks between r 0.66 and 0.72, each covering 12% of its 6° slice, at alpha
                // 0.7.
                if (r < 0.72f && Mathf.Repeat(angle / (2f * Mathf.PI) * 60f, 1f) < 0.12f && r > 0.66f)
                    a = Mathf.Max(a, 0.7f);
                // Joining each point to the one two places ahead draws the five lines of the star.
                for (int i = 0; i < 5; i++)
                    a = Mathf.Max(a, Line(p, star[i], star[(i + 2) % 5], 0.012f));

                // Glow alpha is 0.18 at the centre and fades linearly to about 0.009 at r 0.95,
                // then drops to zero outside it.
                float glow = Mathf.Clamp01(1f - r) * 0.18f * (r < 0.95f ? 1f : 0f);
                pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a + glow));
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Triangle falloff: for r 0.96, radius 0.95 and width 0.018, the result is 1 − 0.01/0.018
        /// ≈ 0.44.
        /// </summary>
        private static float Band(float r, float radius, float width)
            => Mathf.Clamp01(1f - Mathf.Abs(r - radius) / width);

        private static float Line(Vector2 p, Vector2 a, Vector2 b, float width)
        {
            var ba = b - a;
            // Projects p onto the segment and clamps the projection into it, so the ends are
            // round; a and b must differ, or this divides by zero.
            float h = Mathf.Clamp01(Vector2.Dot(p - a, ba) / ba.sqrMagnitude);
            return Mathf.Clamp01(1f - Vector2.Distance(p, a + ba * h) / width);
        }

        /// <summary>
        /// Chooses a target only in phase 2 and outside Pregame, then keeps the model and the
        /// hidden bodies in line with it.
        /// </summary>
        private void UpdateBeast(NecroState s,int phase)
        {
            var gs = GameManager.LocalGameState;
            bool inGame = gs != GameState.EGameState.Pregame && gs != GameState.EGameState.Pregame;
            var target = phase == 2 && inGame ? LycansMods.Shared.PlayerLookup.ByIndex(s.Beast) : null;
            // When the local player is the living Beast, only their own body is hidden (HideBody
            // with a null keep fills _selfHidden); no model is built for them.
            bool self = target != null && !target.IsDead && target == PlayerController.Local;
            if (self) HideBody(PlayerController.Local, null);
            else if (_selfHidden.Count>0) RestoreSelf();
            // No model for the local player, a dead Beast or no Beast; ClearBeast also re-enables
            // the previous Beast's renderers.
            if (target == null || target.IsDead || target == PlayerController.Local)
            {
                if (_beast != null) ClearBeast();
                return;
            }
            // Rebuilds when the Beast changes or the model is gone. If the mesh is missing,
            // MakeRig returns null and this runs again every frame.
            if (target != _beastPlayer || _beast == null)
            {
                ClearBeast();
                BuildBeast(target);
            }
        }

        /// <summary>
        /// Runs after every Update, so any renderer switched back on during the frame is switched
        /// off again before drawing.
        /// </summary>
        private void LateUpdate()
        {
            // Repeats self-hiding only once UpdateBeast has started it, that is, while _selfHidden
            // holds something.
            if(_selfHidden.Count>0 && PlayerController.Local != null)HideBody(PlayerController.Local, null);
            if (_beast == null || _beastPlayer == null) return;
            // The model is a child of the player, so it is passed as keep to stay visible.
            HideBody(_beastPlayer, _beast.transform);
            Animate();
        }

        /// Hides a player's renderers, except those under keep.
        private void HideBody(PlayerController player,Transform keep)
        {
            // A null keep means the local player's own body. Only renderers that are enabled are
            // stored, so restoring never turns on one that was already off; inactive children are
            // included.
            var store = keep == null ? _selfHidden : _hidden;
            foreach (var renderer in player.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled) continue;
                if (keep != null && renderer.transform.IsChildOf(keep)) continue;
                renderer.enabled = false;
                if (!store.Contains(renderer)) store.Add(renderer);
            }
        }

        private void RestoreSelf()
        {
            foreach (var renderer in _selfHidden) if (renderer != null) renderer.enabled = true;
            _selfHidden.Clear();
        }

        /// One named bone apiece, smoothly skinned around the shoulders and the hips: an arm
        /// swinging from the body would tear a rigid mesh in half.
        internal sealed class BeastRig{public GameObject Go;public Transform ArmL,ArmR,LegL,LegR;}

        /// <summary>
        /// Bone pivots in unscaled mesh units; PrepareBeastMesh uses their negatives as bindposes,
        /// so each bone's rest pose leaves the mesh unchanged.
        /// </summary>
        private static readonly Vector3 ShoulderL = new Vector3(-0.17f, 0.27f, 0.08f);
        private static readonly Vector3 ShoulderR = new Vector3(0.17f, 0.27f, 0.08f);
        private static readonly Vector3 HipL = new Vector3(-0.10f, 0f, -0.18f);
        private static readonly Vector3 HipR = new Vector3(0.10f, 0f, -0.18f);

        /// Returns null when the model is missing.
        public static BeastRig MakeRig(Transform parent)
        {
            // The mesh is prepared once; if the model is missing, this returns null on every call
            // until it appears.
            if (_beastMesh == null && !PrepareBeastMesh()) return null;
            var rig = new BeastRig { Go = new GameObject("NecroBeast") };
            var root = rig.Go.transform;
            root.SetParent(parent, false);
            root.localPosition = new Vector3(0f, Lift, 0f);
            root.localScale = Vector3.one * BeastScale;
            rig.ArmL = Bone("ArmL", root, ShoulderL);
            rig.ArmR = Bone("ArmR", root, ShoulderR);
            rig.LegL = Bone("LegL", root, HipL);
            rig.LegR = Bone("LegR", root, HipR);
            var renderer = rig.Go.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = _beastMesh;
            renderer.sharedMaterial = BatsMod.Models.Material("halloween_beast", 0.2f);
            // This order, root, ArmL, ArmR, LegL, LegR, is the order of the bone indices 0–4 in
            // PrepareBeastMesh and of its bindposes.
            renderer.bones = new[] { root, rig.ArmL, rig.ArmR, rig.LegL, rig.LegR };
            renderer.rootBone = root;
            // The bounds are fixed to a 1.4-unit cube around the root (4.2 in player units after
            // the ×3 scale) and are kept while offscreen.
            renderer.updateWhenOffscreen = true;
            renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 1.4f);
            return rig;
        }

        /// <summary>
        /// If MakeRig fails, no field is set and _beastPlayer stays null from the preceding
        /// ClearBeast.
        /// </summary>
        private void BuildBeast(PlayerController player)
        {
            var rig = MakeRig(player.transform);
            if (rig == null) return;
            _beastPlayer = player;
            _beast = rig.Go;
            _armL = rig.ArmL;
            _armR = rig.ArmR;
            _legL = rig.LegL;
            _legR = rig.LegR;
            // Seeding the last position keeps the first Animate frame from reading a large jump as
            // speed.
            _beastLastPos = player.transform.position;
        }

        private static Transform Bone(string name, Transform root, Vector3 at)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(root, false);
            bone.localPosition = at;
            return bone;
        }

        /// Skins a copy of the model: vertices out to the sides below the shoulders follow
        /// an arm, those low at the back follow a leg, the rest stays on the root.
        /// Returns false when the model is missing.
        private static bool PrepareBeastMesh()
        {
            // The source mesh is copied before skinning, so its shared asset is not given bone
            // weights.
            var source = BatsMod.Models.Mesh("halloween_beast");
            if (source == null) return false;
            _beastMesh = UnityEngine.Object.Instantiate(source);
            var vertices = _beastMesh.vertices;
            var weights = new BoneWeight[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                var p = vertices[i];
                // Three clamped ramps multiplied together: |x| from 0.09 to 0.17, y falling from
                // 0.30 to 0.12, and z from −0.25 to −0.05. For the vertex (0.15, 0.15, 0): 0.75 ×
                // 0.833 × 1 ≈ 0.625.
                float arm = Mathf.InverseLerp(0.09f, 0.17f, Mathf.Abs(p.x))
                    * Mathf.InverseLerp(0.30f, 0.12f, p.y) * Mathf.InverseLerp(-0.25f, -0.05f, p.z);
                // y falling from 0.02 to −0.15 and z falling from −0.02 to −0.15; multiplying by
                // (1 − arm) keeps a vertex from following both an arm and a leg strongly. The
                // vertex above gets 0, since y 0.15 is above the ramp.
                float hip = Mathf.InverseLerp(0.02f, -0.15f, p.y) * Mathf.InverseLerp(-0.02f, -0.15f, p.z) * (1f - arm);
                bool left = p.x < 0f;
                // Each vertex follows the root plus its stronger limb, with ties going to the arm,
                // and the two weights always sum to 1; the example vertex gets 0.375 root and
                // 0.625 right arm, since x > 0.
                if (arm >= hip) weights[i] = new BoneWeight
                {
                    boneIndex0 = 0, weight0 = 1f - arm,
                    boneIndex1 = left ? 1 : 2, weight1 = arm,
                };
                else weights[i] = new BoneWeight
                {
                    boneIndex0 = 0, weight0 = 1f - hip,
                    boneIndex1 = left ? 3 : 4, weight1 = hip,
                };
            }
            _beastMesh.boneWeights = weights;
            // Identity for the root, and for each limb the inverse of its rest offset, the same
            // offsets Bone gives the transforms.
            _beastMesh.bindposes = new[]
            {
                Matrix4x4.identity,
                Matrix4x4.Translate(-ShoulderL), Matrix4x4.Translate(-ShoulderR),
                Matrix4x4.Translate(-HipL), Matrix4x4.Translate(-HipR),
            };
            return true;
        }

        /// <summary>
        /// Drives the bones from the player's movement, not from any network value.
        /// </summary>
        private void Animate()
        {
            var pos = _beastPlayer.transform.position;
            var delta = pos - _beastLastPos;
            delta.y = 0f;
            _beastLastPos = pos;
            // Horizontal speed in units per second; the 1 ms floor on deltaTime keeps a
            // zero-length frame from dividing by zero.
            float speed = delta.magnitude / Mathf.Max(Time.deltaTime, 0.001f);
            // Eases toward speed / 4, clamped, at rate 8 per second; walking at 2 m/s aims for
            // 0.5, and 4 m/s or more aims for 1.
            _walkSpeed = Mathf.Lerp(_walkSpeed, Mathf.Clamp01(speed / 4f), 8f * Time.deltaTime);
            _walkPhase += Time.deltaTime * (2.2f + speed * 1.1f);

            // Up to ±28° at full gait: the arms swing opposite each other, and each leg moves
            // against the arm on its side at 80%.
            float swing = Mathf.Sin(_walkPhase) * 28f * _walkSpeed;
            // ±3° with a period of about 3.9 s, added to both arms whether moving or not, so a
            // standing Beast still breathes.
            float breathing = Mathf.Sin(Time.time * 1.6f) * 3f;
            _armL.localRotation = Quaternion.Euler(swing + breathing, 0f, 0f);
            _armR.localRotation = Quaternion.Euler(-swing + breathing, 0f, 0f);
            _legL.localRotation = Quaternion.Euler(-swing * 0.8f, 0f, 0f);
            _legR.localRotation = Quaternion.Euler(swing * 0.8f, 0f, 0f);
            // |sin| gives two bumps per stride of up to 0.08, and breathing adds ±0.012, on top of
            // Lift.
            _beast.transform.localPosition = new Vector3(
                0f, Lift + Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.08f * _walkSpeed + breathing * 0.004f, 0f);
            // Leans forward up to 6° and rolls ±3° with the stride, both scaled by gait strength.
            _beast.transform.localRotation = Quaternion.Euler(
                6f * _walkSpeed, 0f, Mathf.Sin(_walkPhase) * 3f * _walkSpeed);
        }

        /// <summary>
        /// Destroying the root also removes its bone children; the static mesh is kept for the next
        /// rig.
        /// </summary>
        private void ClearBeast()
        {
            foreach (var renderer in _hidden)
                if (renderer != null) renderer.enabled = true;
            _hidden.Clear();
            if (_beast != null) Destroy(_beast);
            _beast = null;
            _beastPlayer = null;
        }

        /// <summary>
        /// The knife state is 0 while held and 1 while flying, and otherwise it is drawn lying on
        /// the ground; the knife is shown only in phases 2 and 4 while the Necromancer is alive.
        /// </summary>
        private void UpdateKnife(NecroState s, PlayerController local, int phase)
        {
            var necro = s != null && s.Object != null && s.Object.IsValid ? LycansMods.Shared.PlayerLookup.ByIndex(s.Necro) : null;
            if ((phase != 2 && phase != 4) || necro == null || necro.IsDead)
            {
                if (_knife != null) _knife.SetActive(false);
                return;
            }
            if (_knife == null) _knife = BuildKnife();
            _knife.SetActive(true);

            // The Necromancer's own view uses his camera only when View returns one; with no
            // camera he sees the third-person placement.
            if (s.Knife == 0)
            {
                // The Necromancer sees it in front of his own camera; everyone else sees it
                // in his hand.
                var cam = necro == local ? View() : null;
                // Hand falls back to the player root when no bone matches, which selects the fixed
                // root offset below instead of zero.
                var hand = cam != null ? cam.transform : Hand(necro);
                if (_knife.transform.parent != hand) _knife.transform.SetParent(hand, false);
                _knife.transform.localPosition = cam != null ? new Vector3(0.30f, -0.28f, 0.62f)
                    : hand == necro.transform ? new Vector3(0.30f, 1.05f, 0.35f) : Vector3.zero;
                _knife.transform.localRotation = cam != null
                    ? UnityEngine.Quaternion.Euler(-12f, -8f, 0f) : UnityEngine.Quaternion.identity;
                // A hand bone carries a mesh-export scale; without this the blade is measured
                // in the player's units either way.
                float parent = Mathf.Max(1e-4f, hand.lossyScale.x);
                // Dividing by the parent's world X scale gives the same world size either way:
                // with a hand bone of lossy scale 0.01, the third-person knife gets local scale
                // 80.
                _knife.transform.localScale = Vector3.one * ((cam != null ? 0.55f : 0.8f) / parent);
                // Recorded so that a throw starts its smoothing from where the knife was last
                // drawn.
                _knifeShown = _knife.transform.position;
            }
            else
            {
                // SetParent with false keeps local values as world ones; the position is
                // overwritten below, and the scale is reset to 0.8.
                if (_knife.transform.parent != null)
                {
                    // Flying or lying on the ground it belongs to no one's hand.
                    _knife.transform.SetParent(null, false);
                    _knife.transform.localScale = Vector3.one * 0.8f;
                }
                var target = s.KnifePos;
                // Snaps when more than 6 m behind, and otherwise closes 1 − e^(−20·dt) of the gap;
                // at 60 fps that is about 28% per frame.
                _knifeShown = Vector3.Distance(_knifeShown, target) > 6f
                    ? target : Vector3.Lerp(_knifeShown, target, 1f - Mathf.Exp(-Time.deltaTime * 20f));
                if (s.Knife == 1)
                {
                    _spin += Time.deltaTime * 1080f;
                    // A near-zero direction falls back to world forward so that LookRotation gets
                    // a usable vector. The knife tumbles about its local X axis at 1080° per
                    // second, three turns a second.
                    var dir = s.KnifeDir.sqrMagnitude > 0.01f ? s.KnifeDir : Vector3.forward;
                    _knife.transform.SetPositionAndRotation(_knifeShown,
                        UnityEngine.Quaternion.LookRotation(dir) * UnityEngine.Quaternion.Euler(_spin, 0f, 0f));
                }
                else _knife.transform.SetPositionAndRotation(_knifeShown + Vector3.up * 0.12f,
                    UnityEngine.Quaternion.Euler(110f, 30f, 0f));
            }
        }

        /// <summary>
        /// Walks the hierarchy, including inactive objects, on every call and returns the first
        /// match in GetComponentsInChildren order.
        /// </summary>
        private static Transform Hand(PlayerController p)
        {
            foreach (var t in p.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                // Case-insensitive: the name must contain "hand" and mark the right side by
                // "right" or by a ".r", "_r" or " r" suffix.
                if (n.Contains("hand") && (n.Contains("right") || n.EndsWith(".r") || n.EndsWith("_r") || n.EndsWith(" r")))
                    return t;
            }
            return p.transform;
        }

        /// <summary>
        /// Four collider-free cubes under one root, with the blade along +z, so LookRotation points
        /// the blade along the throw.
        /// </summary>
        private static GameObject BuildKnife()
        {
            var root = new GameObject("NecroKnife");
            // Uses the URP Lit shader when it exists and Standard otherwise; both read the
            // _Metallic and _Smoothness properties.
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            var steel = new Material(shader) { color = new Color(0.78f, 0.80f, 0.84f) };
            steel.SetFloat("_Metallic", 0.9f);
            steel.SetFloat("_Smoothness", 0.75f);
            var blood = new Material(shader) { color = new Color(0.28f, 0.05f, 0.06f) };
            var guard = new Material(shader) { color = new Color(0.20f, 0.18f, 0.16f) };

            Box("Blade", new Vector3(0f, 0f, 0.13f), new Vector3(0.035f, 0.006f, 0.20f), steel);
            // Turned 45° about Y so that the square tip reads as a point.
            Box("Tip", new Vector3(0f, 0f, 0.24f), new Vector3(0.025f, 0.006f, 0.025f), steel, new Vector3(0f, 45f, 0f));
            Box("Guard", new Vector3(0f, 0f, 0.025f), new Vector3(0.09f, 0.016f, 0.016f), guard);
            Box("Handle", new Vector3(0f, 0f, -0.045f), new Vector3(0.024f, 0.024f, 0.11f), blood);
            return root;

            void Box(string name, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(g.GetComponent<Collider>());
                g.name = name;
                g.transform.SetParent(root.transform, false);
                g.transform.localPosition = pos;
                g.transform.localScale = scale;
                g.transform.localRotation = UnityEngine.Quaternion.Euler(euler);
                g.GetComponent<Renderer>().sharedMaterial = m;
            }
        }

        /// <summary>
        /// Handles message codes 1 to 5 and ignores any other value; about is read only by codes 1
        /// and 2.
        /// </summary>
        public static void OnAnnounce(PlayerController about, int message)
        {
            switch (message)
            {
                // Code 1 also plays the title, then picks one of three toasts: the Beast itself,
                // the Necromancer, or everyone else.
                case 1:
                    {// Each client sees its own version.
                        Cinematic.ShowTitle();
                        var local = PlayerController.Local;
                        var state = State;
                        if (about != null && about == local)
                            LycansMods.Shared.ModToast.Show(LycansMods.Shared.Translations.Text(
                                "Tu es <b><color=#d42a1e>la Bête</color></b> : tue tout le monde, sauf ton maître le Nécromancien. Sans meurtre, la soif de sang vous tuera.",
                                "You are <b><color=#d42a1e>the Beast</color></b>: kill everyone except your master, the Necromancer. Without kills, bloodthirst will kill you both."), 10f);
                        else if (state != null && local != null && state.Necro == local.Index)
                            LycansMods.Shared.ModToast.Show(LycansMods.Shared.Translations.Text(
                                "La Bête est invoquée ! Nourris-la de sang (un meurtre toutes les " + (int)Plugin.BloodSeconds + " s). [" + Plugin.ThrowKey + "] lancer le couteau.",
                                "The Beast is summoned! Feed it blood (a kill every " + (int)Plugin.BloodSeconds + " s). [" + Plugin.ThrowKey + "] throw the knife."), 10f);
                        else
                            LycansMods.Shared.ModToast.Show(LycansMods.Shared.Translations.Text(
                                "<b><color=#d42a1e>La Bête a été invoquée !</color></b> Unissez-vous pour l'abattre.",
                                "<b><color=#d42a1e>The Beast has been summoned!</color></b> Unite to bring it down."), 9f);
                        break;
                    }
                // Code 2 tells only the named player that the meeting broke the pact.
                case 2:
                    if (about != null && about == PlayerController.Local)
                        LycansMods.Shared.ModToast.Show(LycansMods.Shared.Translations.Text(
                            "Le meeting commence : le pacte est rompu. Tu ne peux plus gagner.",
                            "The meeting begins: the pact is broken. You can no longer win."), 8f);
                    break;
                case 3:
                    LycansMods.Shared.ModToast.Show(LycansMods.Shared.Translations.Text(
                        "La soif de sang a eu raison du Nécromancien et de sa Bête.",
                        "Bloodthirst has claimed the Necromancer and his Beast."), 8f);
                    break;
                case 4:
                    LycansMods.Shared.ModToast.Show(LycansMods.Shared.Translations.Text(
                        "<b>La Bête est tombée !</b> Le temps reprend son cours.",
                        "<b>The Beast has fallen!</b> Time flows again."), 8f);
                    break;
                case 5:
                    {
                        var s = State;
                        // Records the Necromancer and the Beast as winners only when the state
                        // exists; the toast shows either way.
                        if (s != null) LycansMods.Shared.Achievements.SetSoloWinners(new[] { s.Necro, s.Beast });
                        LycansMods.Shared.ModToast.Show(LycansMods.Shared.Translations.Text(
                            "<b><color=#b55ce0>Le Nécromancien et sa Bête</color></b> ont exterminé le village !",
                            "<b><color=#b55ce0>The Necromancer and his Beast</color></b> have wiped out the village!"), 10f);
                        break;
                    }
            }
        }

        /// <summary>
        /// Drawn only in Play or Meeting, with a valid state, a local player and a non-zero phase.
        /// </summary>
        private void OnGUI()
        {
            var state = State;
            var local = PlayerController.Local;
            if (state == null || state.Object == null || !state.Object.IsValid || local == null || state.Phase == 0) return;
            var game = GameManager.LocalGameState;
            if (game != GameState.EGameState.Play && game != GameState.EGameState.Meeting) return;

            Styles();
            // Scales the layout by screen height over 1080; at 1440 high, u ≈ 1.33 and the health
            // bar is about 693 px wide.
            float w = Screen.width, h = Screen.height, u = h / 1080f;
            bool isNecro = state.Necro == local.Index, isBeast = state.IsBeast(local);

            if (state.Phase == 2)
            {
                float barW = 520f * u, barH = 22f * u, x = (w - barW) / 2f, top = 70f * u;
                Label(new Rect(0f, top - 30f * u, w, 26f * u), "<b>LA BÊTE</b>", _big, new Color(0.95f, 0.30f, 0.25f));
                // Health is shown out of a fixed 200, and Bar clamps the fill, so values above 200
                // draw a full bar.
                Bar(new Rect(x, top, barW, barH), state.BeastHp / 200f, new Color(0.75f, 0.08f, 0.06f));
                Label(new Rect(x, top, barW, barH), state.BeastHp + " / " + 200, _small, Color.white);
                if (isNecro || isBeast)
                {
                    // Ritual.Now(state) reads the clock BloodUntil is measured on. Below 20 s the
                    // bar flashes, bright for 0.3 s of every 0.6 s.
                    float left = Mathf.Max(0f, state.BloodUntil - Ritual.Now(state));
                    bool critical = left < 20f && Mathf.Repeat(Time.time, 0.6f) < 0.3f;
                    // 70% as wide as the health bar and inset 15%, so it stays centred under it.
                    Bar(new Rect(x + barW * 0.15f, top + barH + 14f * u, barW * 0.7f, barH * 0.6f),left / Plugin.BloodSeconds,
                        critical ? new Color(1f, 0.20f, 0.20f) : new Color(0.45f, 0.02f, 0.05f));
                    Label(new Rect(0f, top + barH + 30f * u, w, 24f * u),
                        "Soif de sang : <b>" + Mathf.CeilToInt(left) + " s</b>", _small, new Color(1f, 0.6f, 0.55f));
                }
            }

            // At most one role prompt is built; the Bonded line is appended to the Necromancer's.
            string prompt = null;
            if (isNecro && !local.IsDead)
            {
                if (state.Phase == 1)
                {
                    prompt = "<color=#c98bff>Sacrifie un joueur dans ton cercle avant le meeting</color> · cercle à <b>" + Mathf.RoundToInt(Vector3.Distance(local.transform.position, state.Circle)) + " m</b>";
                    // The refusal line is added only within 0.3 s of the latest report.
                    if (_blockedText != null && Time.time - _blockedShownAt < 0.3f)
                        prompt += "\n<color=#ff8a7a>Sacrifice impossible : " + _blockedText + "</color>";
                }
                else if ((state.Phase == 2 || state.Phase == 4) && state.Knife == 0)
                    prompt = "<color=#c98bff>[Clic]</color> poignarder · <color=#c98bff>[" + Plugin.ThrowKey + "]</color> lancer le couteau";
                else if (state.Knife == 1 || state.Knife == 2)
                    prompt = "<color=#c98bff>Couteau lancé</color> à <b>"
                        + Mathf.RoundToInt(Vector3.Distance(local.transform.position, state.KnifePos)) + " m</b> : va le reprendre, ou il revient dans <b>"
                        + Mathf.CeilToInt(Mathf.Max(0f, state.KnifeReturnAt - Ritual.Now(state))) + " s</b>";
                // The bond line is added even when no prompt was chosen, without a leading line
                // break.
                if (state.Bonded) prompt = (prompt != null ? prompt + "\n" : "") + "<color=#c98bff>Lien mental</color> : ta Bête t'entend partout";
            }
            else if (isBeast) prompt = "<color=#ff6b5e>Tu es la Bête</color> · [Clic] dévorer · ton maître : <b>"
                + LycansMods.Shared.PlayerLookup.ByIndex(state.Necro)?.PlayerData.Username + "</b>"
                + (state.Bonded ? "\n<color=#ff6b5e>Lien mental</color> : ton maître t'entend partout" : "");

            // Sits at 84% of screen height, across the full width.
            if (prompt != null) Label(new Rect(0f, h * 0.84f, w, 60f * u), prompt, _small, Color.white);
        }

        private GUIStyle _big,_small;
        private Texture2D _white;

        /// <summary>
        /// Styles are built on the first draw, with font sizes taken from the screen height at that
        /// moment: 1080 gives 27 and 19.
        /// </summary>
        private void Styles()
        {
            if (_big != null) return;
            _big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(Screen.height / 40f), richText = true };
            _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(Screen.height / 58f), richText = true };
            _white = Texture2D.whiteTexture;
        }

        private void Label(Rect r, string text, GUIStyle style, Color color)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            // Colour tags are stripped from the shadow copy, so they can't override the black and
            // the shadow stays dark under coloured text.
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), Regex.Replace(text, "<color=[^>]+>|</color>", ""), style);
            GUI.color = color;
            GUI.Label(r, text, style);
            GUI.color = Color.white;
        }

        /// <summary>
        /// A 3 px dark border, a dark red background, and a fill whose width is clamped to 0..1 of
        /// the bar.
        /// </summary>
        private void Bar(Rect r, float fill, Color color)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), _white);
            GUI.color = new Color(0.15f, 0.05f, 0.05f, 0.9f);
            GUI.DrawTexture(r, _white);
            GUI.color = color;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fill), r.height), _white);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Prefers the local player's own camera while it is active and enabled, and otherwise
        /// Camera.main, which callers check for null.
        /// </summary>
        private static UnityEngine.Camera View()
        {
            var p = PlayerController.Local;
            var local = p != null && p.LocalCameraHandler != null ? p.LocalCameraHandler.LocalCamera : null;
            return local != null && local.isActiveAndEnabled ? local : UnityEngine.Camera.main;
        }
    }
}
