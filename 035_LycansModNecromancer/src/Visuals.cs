/*
 * Draws the client side of the necromancer mode from the networked NecroState, read every frame.
 * Update picks the phase and shows or hides the ritual circle, the Beast model and the knife.
 * LateUpdate runs after movement: it hides the carrier's own renderers and animates the Beast.
 * OnGUI paints the HUD and the presence overlay. One instance, created by Install, sits in a
 * static field so that static entry points and the camera hook can reach it. The shared _presence
 * value eases toward a distance-based target and drives the breath volume, the growls, the camera
 * shake, the embers and the screen overlay together.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Necromancer
{
    /// <summary>Client-side visuals of the mode: the ritual circle, the Beast's colossal model worn over the
    /// Beast player's own body, the knife, the Beast's presence effects and the HUD. The Beast's walk cycle
    /// follows the real movement, and the breath, the growls and the screen effects grow as it comes closer.</summary>
    internal sealed class Visuals : MonoBehaviour
    {
        /// <summary>
        /// Uniform scale of the rig root, so everything under it is tripled. The bone pivots and
        /// the 1.4 render bounds below are in pre-scale units.
        /// </summary>
        private const float BeastScale = 3f;
        /// <summary>
        /// Height of the rig root above its parent. Animate and UpdateAdminBeast rewrite it every
        /// frame and add the walking bob and the breathing on top.
        /// </summary>
        private const float BeastLift = 1.155f;
        /// <summary>
        /// Public value that MakeRig uses for the rig's first placement, before any frame has
        /// animated it.
        /// </summary>
        public const float Lift = 1.155f;

        /// <summary>
        /// Bone pivots in the mesh's own units, before BeastScale, with negative x on the left.
        /// PrepareBeastMesh uses their negations as bind poses, so moving a pivot here also moves
        /// the joint the skin bends around.
        /// </summary>
        private static readonly Vector3 ShoulderL = new Vector3(-0.17f, 0.27f, 0.08f);
        private static readonly Vector3 ShoulderR = new Vector3(0.17f, 0.27f, 0.08f);
        private static readonly Vector3 HipL = new Vector3(-0.1f, 0f, -0.18f);
        private static readonly Vector3 HipR = new Vector3(0.1f, 0f, -0.18f);

        /// <summary>
        /// Assigned by Install. The static entry points skip their per-instance work while it is
        /// null.
        /// </summary>
        private static Visuals _instance;

        private GameObject _circle;
        private Material _circleMaterial;
        private Light _circleLight;

        /// <summary>
        /// Carrier and model are set together by BuildBeast and cleared together by ClearBeast.
        /// LateUpdate animates only while both are set.
        /// </summary>
        private PlayerController _beastPlayer;
        private GameObject _beast;
        private Transform _armL;
        private Transform _armR;
        private Transform _legL;
        private Transform _legR;
        private static Mesh _beastMesh;
        /// <summary>
        /// Carrier position from the previous frame. Animate turns the horizontal difference into a
        /// speed.
        /// </summary>
        private Vector3 _beastLastPos;
        private float _walkPhase;
        /// <summary>
        /// Smoothed gait from 0 (standing) to 1 (4 units per second or faster). It scales the limb
        /// swing, the lean and the bob, and it mutes the breath while walking.
        /// </summary>
        private float _walkSpeed;
        /// <summary>
        /// Shared closeness from 0 to 1, read by the breath, the growls, the camera shake, the
        /// embers and the overlay. The real Beast, the test preview and the admin Beast all write
        /// it, but only one of these paths runs in a given LateUpdate.
        /// </summary>
        private float _presence;
        private AudioSource _beastBreath;
        /// <summary>
        /// The preview sources are 2D (spatialBlend 0) and live on this component, apart from the
        /// 3D sources on the Beast model.
        /// </summary>
        private AudioSource _testBreath;
        private AudioSource _beastGrowl;
        private AudioSource _testGrowl;
        /// <summary>
        /// Earliest time of the next growl. The real growl and the preview growl share it.
        /// </summary>
        private float _nextGrowl;
        /// <summary>
        /// Shared by every breath source and generated on first use by BreathClip.
        /// </summary>
        private static AudioClip _breathClip;

        /// <summary>
        /// Renderers of another player that the Beast model covers. ClearBeast turns them back on.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();

        /// <summary>Dev tool: a full living Beast standing near the local player, controllable without the ritual.</summary>
        private GameObject _adminHolder;
        /// <summary>
        /// The rig built under _adminHolder. The admin Beast counts as absent whenever either one
        /// is null.
        /// </summary>
        private BeastRig _adminRig;
        /// <summary>
        /// Starts true, so a freshly spawned admin Beast stands still until it is toggled or told
        /// to chase.
        /// </summary>
        private bool _adminFrozen = true;
        private bool _adminTargetMe;
        private float _adminWalkPhase;
        /// <summary>
        /// Accumulated horizontal travel. A footstep plays every 1.25 units.
        /// </summary>
        private float _adminStepDistance;
        private Vector3 _adminLastPos;
        private AudioSource _adminBreath;
        private AudioSource _adminGrowl;
        private float _adminNextGrowl;
        /// <summary>
        /// Embers are parented to _presenceCamera and rebuilt whenever the active camera changes.
        /// </summary>
        private ParticleSystem _presenceEmbers;
        private Camera _presenceCamera;
        private static Texture2D _presenceDot;
        /// <summary>
        /// Phase seen on the previous live frame. It is updated only when the state is live and a
        /// local player exists, so the Necromancer toast fires on the frame the phase turns
        /// Pending.
        /// </summary>
        private int _introPhase = -1;

        private GameObject _knife;
        /// <summary>
        /// Smoothed world position actually drawn for a thrown knife. It chases the networked
        /// KnifePos.
        /// </summary>
        private Vector3 _knifeShown;
        /// <summary>
        /// Accumulated roll of the flying knife, in degrees.
        /// </summary>
        private float _spin;

        /// <summary>
        /// One-shot mailbox. Other code drops a refusal reason here, and Update moves it into
        /// _blockedText with a timestamp, then clears it.
        /// </summary>
        public static string SacrificeBlocked;
        private static float _blockedShownAt;
        private static string _blockedText;

        /// <summary>
        /// Built lazily by Styles, which is only called from OnGUI, where GUI.skin can be read.
        /// </summary>
        private GUIStyle _big;
        private GUIStyle _small;
        private Texture2D _white;
        private Texture2D _presenceVignette;

        /// <summary>Renderers hidden on the local player while they are the Beast.</summary>
        private readonly List<Renderer> _selfHidden = new List<Renderer>();

        /// <summary>Local presence during the test phase (B): plays the Beast's breath, its growls and its
        /// shaking with the selected intensity.</summary>
        private static float _testPresence;
        private static NecroState State => Ritual.State;

        /// <summary>
        /// Adds the component and hooks the local camera's LateUpdate. The original runs first, so
        /// the shake is added on top of the camera's final pose for the frame instead of being
        /// overwritten by it.
        /// </summary>
        public static void Install(GameObject host)
        {
            _instance = host.AddComponent<Visuals>();
            On.LocalCameraHandler.LateUpdate += delegate(On.LocalCameraHandler.orig_LateUpdate orig, LocalCameraHandler self)
            {
                orig(self);
                if (_instance != null && self != null && self.LocalCamera != null) _instance.ApplyPresenceShake(self.LocalCamera);
            };
        }

        /// <summary>Test phase (B): 0 dismisses the effect, 1 plays the Beast at maximum intensity.</summary>
        public static void TestPresence(float intensity)
        {
            // Intensity is clamped to 0..1, so 1.5 acts as 1 and a negative value dismisses the
            // preview.
            _testPresence = Mathf.Clamp01(intensity);
            if (_instance != null)
            {
                // Cuts a growl that is still playing when the preview is dismissed. The call below
                // with immediate=true then snaps _presence to its new target instead of easing
                // toward it.
                if (_testPresence <= 0f && _instance._testGrowl != null) _instance._testGrowl.Stop();
                _instance.UpdateTestPresence(true);
            }
        }

        public static void SpawnAdminBeast()
        {
            if (_instance == null) return;
            // Any earlier admin Beast is destroyed first, so repeated calls never leave two of
            // them.
            _instance.DespawnAdminBeast();

            PlayerController local = PlayerController.Local;
            if (local == null) return;

            Vector3 forward = local.transform.forward;
            // Spawn point is 6 units ahead of the local player, dropped onto the ground by
            // GroundPoint.
            Vector3 spawn = GroundPoint(local.transform.position + forward * 6f);
            _instance._adminHolder = new GameObject("NecroAdminBeast");
            _instance._adminHolder.transform.position = spawn;
            // Facing the negated forward turns the Beast back toward the player who spawned it.
            _instance._adminHolder.transform.rotation = Quaternion.LookRotation(-forward, Vector3.up);

            _instance._adminRig = MakeRig(_instance._adminHolder.transform);
            // MakeRig returns null while the Beast mesh is not loaded. The empty holder is then
            // destroyed again.
            if (_instance._adminRig == null) { _instance.DespawnAdminBeast(); return; }

            _instance._adminFrozen = true;
            _instance._adminTargetMe = false;
            _instance._adminLastPos = spawn;
            // The holder's audio sources are destroyed with it in DespawnAdminBeast.
            _instance.BuildAdminAudio();
        }

        public static void ToggleAdminFreeze()
        {
            // Toggling does nothing while no admin Beast exists.
            if (_instance != null && _instance._adminHolder != null) _instance._adminFrozen = !_instance._adminFrozen;
        }

        public static void TargetAdminPlayer()
        {
            if (_instance == null) return;
            // If spawning fails, the flags below are still set. UpdateAdminBeast ignores them
            // because it returns early without a holder.
            if (_instance._adminHolder == null) SpawnAdminBeast();
            _instance._adminTargetMe = true;
            _instance._adminFrozen = false;
        }

        public static void DespawnAdmin() { _instance?.DespawnAdminBeast(); }

        private void Update()
        {
            // Moves the refusal reason out of the mailbox. While other code keeps re-sending it,
            // _blockedShownAt keeps moving forward and the HUD keeps showing it.
            if (SacrificeBlocked != null)
            {
                _blockedShownAt = Time.time;
                _blockedText = SacrificeBlocked;
                SacrificeBlocked = null;
            }

            NecroState state = State;
            PlayerController local = PlayerController.Local;
            // State is live only when its network object exists and is valid. Otherwise the phase
            // is treated as None.
            bool live = state != null && state.Object != null && state.Object.IsValid;
            int phase = live ? state.Phase : NecroState.None;

            // Circle, Beast and knife are updated even when the state is not live, so their
            // objects get hidden. The early return below only skips the intro toast and the throw
            // key.
            UpdateCircle(state, local, phase);
            UpdateBeast(state, phase);
            UpdateKnife(state, local, phase);

            if (!live || local == null) return;

            // Fires once, on the frame the phase becomes Pending, and only for the Necromancer.
            if (Plugin.ShowMessages && phase == NecroState.Pending && state.Necro == local.Index && _introPhase != NecroState.Pending)
                ModToast.Show(Translations.Text("Tu es le <b><color=#b55ce0>Nécromancien</color></b> : sacrifie un joueur dans ton <b>cercle rouge</b> avant le premier meeting.", "You are the <b><color=#b55ce0>Necromancer</color></b>: sacrifice a player in your <b>red circle</b> before the first meeting."), 9f);
            _introPhase = phase;

            // Throws toward the camera's forward, taken from View, which falls back to
            // Camera.main.
            if (Ritual.HasKnife(local) && GameManager.LocalGameState == GameState.EGameState.Play && Input.GetKeyDown(Plugin.ThrowKey))
            {
                Camera cam = View();
                if (cam != null) Plugin.RequestThrow(local, cam.transform.forward);
            }
        }

        private void UpdateCircle(NecroState state, PlayerController local, int phase)
        {
            // Shown only during Pending, to a living local player who is the Necromancer or who is
            // in light at the circle according to CandleHooks.InLight. Otherwise the circle is
            // hidden, not destroyed.
            bool visible = phase == NecroState.Pending && local != null && !local.IsDead && (state.Necro == local.Index || CandleHooks.InLight(state.Circle));
            if (!visible)
            {
                if (_circle != null) _circle.SetActive(false);
                return;
            }
            if (_circle == null) BuildCircle();
            _circle.SetActive(true);

            Vector3 center = state.Circle;
            // Bobs between 0.04 and 0.08 units above the centre. The 90-degree tilt lays the quad
            // flat, and the y term spins it at 28 degrees per second.
            _circle.transform.position = center + Vector3.up * (0.06f + Mathf.Sin(Time.time * 1.3f) * 0.02f);
            _circle.transform.rotation = Quaternion.Euler(90f, Time.time * 28f, 0f);

            LightingManager lightingManager = GameManager.LightingManager;
            // Falls back to noon (12) while the lighting manager is not spawned.
            float time = lightingManager != null && lightingManager.Object != null && lightingManager.Object.IsValid ? lightingManager.TimeOfDay : 12f;
            // Maps 6h..18h to 0..1, clamped. For example, 9h gives 0.25, which is 62.5% of the way
            // from red to orange. 15h gives 0.75, which is 87.5% of the way from orange to violet.
            // From about 15h36 (0.8) on, and all night after 18h, the colour flickers between
            // violet and red every 2/3 s. Before 6h it stays red.
            float day = Mathf.Clamp01((time - 6f) / 12f);
            Color pulse = day < 0.4f ? Color.Lerp(new Color(1f, 0.08f, 0.05f), new Color(1f, 0.45f, 0.05f), day / 0.4f)
                        : day < 0.8f ? Color.Lerp(new Color(1f, 0.45f, 0.05f), new Color(0.65f, 0.15f, 1f), (day - 0.4f) / 0.4f)
                        : Color.Lerp(new Color(0.65f, 0.15f, 1f), new Color(1f, 0.05f, 0.1f), Mathf.PingPong(Time.time * 3f, 1f));
            // Alpha pulses between 0.5 and 1.0, in step with the light intensity below.
            pulse.a = 0.75f + 0.25f * Mathf.Sin(Time.time * 4f);
            _circleMaterial.color = pulse;
            _circleLight.color = pulse;
            // Light intensity swings between 1.6 and 2.8.
            _circleLight.intensity = 2.2f + Mathf.Sin(Time.time * 4f) * 0.6f;
        }

        private void BuildCircle()
        {
            _circle = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _circle.name = "NecroCircle";
            // The collider is removed, so the circle never blocks movement or raycasts.
            Destroy(_circle.GetComponent<Collider>());
            // 2.6 × 2.1 gives a quad 5.46 units across, so the texture's outer band at radius 0.95
            // sits about 2.6 units from the centre.
            _circle.transform.localScale = Vector3.one * 2.6f * 2.1f;

            // Render queue 3100 draws the circle after the default transparent queue (3000). The
            // texture is white, so the material colour set each frame does all the tinting.
            _circleMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = CircleTexture(), renderQueue = 3100 };
            _circle.GetComponent<Renderer>().sharedMaterial = _circleMaterial;
            _circle.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            GameObject lightObject = new GameObject("NecroCircleLight");
            lightObject.transform.SetParent(_circle.transform, false);
            // Local offsets are multiplied by the parent's 5.46 scale. With the quad tipped 90
            // degrees about x, its local -z points up, so the light ends up about 1.6 units above
            // the circle.
            lightObject.transform.localPosition = new Vector3(0f, 0f, -0.3f);
            _circleLight = lightObject.AddComponent<Light>();
            _circleLight.type = LightType.Point;
            _circleLight.range = 7f;
        }

        /// <summary>Ground rune: pentagram surrounded by glyph ring.</summary>
        internal static Texture2D CircleTexture()
        {
            // The colour is always white and the pattern lives only in alpha. Each pixel centre is
            // mapped to -1..1, so radius 1 touches the texture edges.
            const int size = 512;
            // Mipmaps are on, and Clamp keeps the edges from wrapping when the quad is seen at a
            // shallow angle.
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[size * size];
            Vector2[] vertices = new Vector2[5];
            for (int i = 0; i < 5; i++)
            {
                // The first vertex points straight up (π/2). The others follow 72 degrees apart,
                // at radius 0.72, so the star's points land on the inner ring drawn below.
                float angle = Mathf.PI / 2f + i * 2f * Mathf.PI / 5f;
                vertices[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.72f;
            }
            // Pentagram drawn at 5 vertices (vertex i linked to i+2).

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Vector2 p = new Vector2((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f);
                    float radius = p.magnitude;
                    float angle = Mathf.Atan2(p.y, p.x);
                    float alpha = 0f;
                    // Outer rune band + glyph ring + inner thin line.

                    alpha = Mathf.Max(alpha, Band(radius, 0.95f, 0.018f));
                    // Each ring is a Band whose peak sits on its radius. Max combines the layers
                    // instead of adding them, so overlaps never exceed 1.
                    alpha = Mathf.Max(alpha, Band(radius, 0.86f, 0.012f));
                    alpha = Mathf.Max(alpha, Band(radius, 0.72f, 0.01f));
                    // Inside the glyph ring, 24 angular cells each get a dash over the middle half
                    // of the cell. The dash is centred at radius 0.905, with a half-thickness of
                    // 0.025 × (0.4 + noise), which ranges from 0.01 to 0.035.
                    if (radius > 0.86f && radius < 0.95f)
                    {
                        float cell = Mathf.Repeat(angle / (Mathf.PI * 2f) * 24f, 1f);
                        // A per-cell value in [0,1), built from the cell index alone, so every
                        // pixel of a cell shares it and the dashes differ from cell to cell.
                        float noise = Mathf.Abs(Mathf.Sin(Mathf.Floor(angle / (Mathf.PI * 2f) * 24f) * 12.9898f) * 43758.5453f) % 1f;
                        if (cell > 0.25f && cell < 0.75f && Mathf.Abs(radius - 0.905f) < 0.025f * (0.4f + noise)) alpha = Mathf.Max(alpha, 0.9f);
                    }
                    // Sixty tick marks between radius 0.66 and 0.72, each covering 12% of its
                    // 6-degree cell.
                    if (radius < 0.72f && Mathf.Repeat(angle / (Mathf.PI * 2f) * 60f, 1f) < 0.12f && radius > 0.66f) alpha = Mathf.Max(alpha, 0.7f);
                    // Joining vertex i to vertex i+2 over all five draws the star instead of a
                    // pentagon.
                    for (int i = 0; i < 5; i++) alpha = Mathf.Max(alpha, Line(p, vertices[i], vertices[(i + 2) % 5], 0.012f));

                    // Soft inner glow
                    float glow = Mathf.Clamp01(1f - radius) * 0.18f * (radius < 0.95f ? 1f : 0f);
                    // The glow applies only inside radius 0.95, fading from 0.18 at the centre.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha + glow));
                }
            }
            texture.SetPixels(pixels);
            // Apply uploads the pixels to the GPU. Without it the texture stays blank on screen.
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Triangular falloff: 1 on the ring, 0 at width away. For example, r = 0.959 against a
        /// ring at 0.95 with width 0.018 gives 0.5.
        /// </summary>
        private static float Band(float r, float radius, float width) { return Mathf.Clamp01(1f - Mathf.Abs(r - radius) / width); }

        /// <summary>
        /// Distance from p to the segment ab, with t clamped to 0..1 so the ends are rounded. It
        /// falls off linearly to 0 at width.
        /// </summary>
        private static float Line(Vector2 p, Vector2 a, Vector2 b, float width)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Mathf.Clamp01(1f - Vector2.Distance(p, a + ab * t) / width);
        }

        private void UpdateBeast(NecroState state, int phase)
        {
            GameState.EGameState gs = GameManager.LocalGameState;
            bool running = gs != GameState.EGameState.Pregame && gs != GameState.EGameState.Pregame;
            // A carrier exists only in the Invoked phase, and only outside Pregame.
            PlayerController beastPlayer = phase == NecroState.Invoked && running ? LycansMods.Shared.PlayerLookup.ByIndex(state.Beast) : null;
            PlayerController local = PlayerController.Local;
            // When the local player is the Beast, their own body is hidden into _selfHidden and no
            // model is built for them.
            if (beastPlayer != null && !beastPlayer.IsDead && beastPlayer == local) HideBody(local, null);
            else if (_selfHidden.Count > 0) RestoreSelf();
            if (beastPlayer == null || beastPlayer.IsDead || beastPlayer == local)
            {
                if (_beast != null) ClearBeast();
                return;
            }
            // A new carrier, or a model that is gone, rebuilds the rig. ClearBeast first returns
            // the old carrier's hidden renderers.
            if (beastPlayer != _beastPlayer || _beast == null)
            {
                ClearBeast();
                BuildBeast(beastPlayer);
            }
        }

        /// <summary>Animated after player movement, when the pose is final.</summary>
        private void LateUpdate()
        {
            UpdateAdminBeast();
            if (_selfHidden.Count > 0 && PlayerController.Local != null) HideBody(PlayerController.Local, null); // suit the arrivals
            // With no real Beast, the preview and admin path owns _presence this frame.
            if (_beast == null || _beastPlayer == null)
            {
                UpdateTestPresence(false);
                return;
            }
            // Runs every frame, so renderers the game turns back on are hidden again. Renderers
            // under the model are kept.
            HideBody(_beastPlayer, _beast.transform);
            Animate();
            UpdatePresence();
        }

        private void UpdateAdminBeast()
        {
            // With no admin Beast, nothing here runs. UpdateTestPresence then ignores its
            // distance.
            if (_adminHolder == null || _adminRig == null) return;

            // Chases only when targeting was requested, and only the local player.
            PlayerController target = _adminTargetMe ? PlayerController.Local : null;
            Vector3 position = _adminHolder.transform.position;
            if (!_adminFrozen && target != null && !target.IsDead)
            {
                Vector3 toTarget = target.transform.position - position;
                toTarget.y = 0f;
                // Stops once within √3.2 ≈ 1.79 units horizontally, so the Beast halts next to the
                // player instead of inside them.
                if (toTarget.sqrMagnitude > 3.2f)
                {
                    Vector3 step = toTarget.normalized;
                    // A ray from 1 unit up, reaching 0.9 units ahead, blocks the step. A blocked
                    // Beast keeps turning toward the target but does not move.
                    if (!Physics.Raycast(position + Vector3.up, step, 0.9f, -1, QueryTriggerInteraction.Ignore))
                    {
                        // Moves at 3.6 units per second and is re-grounded after each step.
                        position += step * 3.6f * Time.deltaTime;
                        position = GroundPoint(position);
                        _adminHolder.transform.position = position;
                    }
                    // Turns with a Slerp factor of 7 × deltaTime, so the facing catches up over a
                    // few frames.
                    _adminHolder.transform.rotation = Quaternion.Slerp(
                        _adminHolder.transform.rotation, Quaternion.LookRotation(step, Vector3.up), 7f * Time.deltaTime);
                }
            }

            Vector3 delta = position - _adminLastPos;
            delta.y = 0f;
            // Speed comes from actual travel. Being frozen or blocked gives 0 and stills the
            // limbs. The 0.001 floor avoids dividing by zero.
            float speed = delta.magnitude / Mathf.Max(Time.deltaTime, 0.001f);
            _adminLastPos = position;
            // Full chase speed (3.6) gives gait 1: a swing of ±28 degrees, with the phase
            // advancing at 2.2 + 3.96 = 6.16 rad/s.
            float gait = Mathf.Clamp01(speed / 3.6f);
            _adminWalkPhase += Time.deltaTime * (2.2f + speed * 1.1f);
            // Arms swing opposite each other, and legs swing opposite the arm on their side at
            // 80%. Breathing adds ±3 degrees to both arms.
            float swing = Mathf.Sin(_adminWalkPhase) * 28f * gait;
            float breathe = Mathf.Sin(Time.time * 1.6f) * 3f;
            _adminRig.ArmL.localRotation = Quaternion.Euler(swing + breathe, 0f, 0f);
            _adminRig.ArmR.localRotation = Quaternion.Euler(-swing + breathe, 0f, 0f);
            _adminRig.LegL.localRotation = Quaternion.Euler(-swing * 0.8f, 0f, 0f);
            _adminRig.LegR.localRotation = Quaternion.Euler(swing * 0.8f, 0f, 0f);
            // Bob reaches 0.08 units at full gait, plus ±0.012 from the breathing term.
            _adminRig.Go.transform.localPosition = new Vector3(0f, BeastLift + Mathf.Abs(Mathf.Sin(_adminWalkPhase)) * 0.08f * gait + breathe * 0.004f, 0f);

            _adminStepDistance += delta.magnitude;
            // At full chase speed, a footstep plays about 2.9 times per second. BeastStepClip may
            // return null, which silences the step.
            if (_adminStepDistance >= 1.25f)
            {
                _adminStepDistance = 0f;
                string step = Plugin.BeastStepClip();
                if (step != null) AudioManager.PlayPosition(step, position, AudioManager.MixerTarget.SFX, 35f, 0.85f);
            }
            // First growl comes 4–9 s after spawn, then one every 9–18 s once the previous growl
            // has ended.
            if (_adminGrowl != null && !_adminGrowl.isPlaying && Time.time >= _adminNextGrowl)
            {
                _adminGrowl.pitch = Random.Range(0.9f, 1.04f);
                _adminGrowl.Play();
                _adminNextGrowl = Time.time + Random.Range(9f, 18f);
            }
        }

        private void BuildAdminAudio()
        {
            _adminBreath = _adminHolder.AddComponent<AudioSource>();
            _adminBreath.clip = BreathClip();
            _adminBreath.loop = true;
            // Fully 3D, with linear rolloff from 2 to 24 units, so the breath is only heard close
            // by.
            _adminBreath.spatialBlend = 1f;
            _adminBreath.rolloffMode = AudioRolloffMode.Linear;
            _adminBreath.minDistance = 2f;
            _adminBreath.maxDistance = 24f;
            _adminBreath.volume = 0.45f;
            _adminBreath.Play();

            AudioClip growl = BankClip("NC_GROWL");
            // The growl source exists only when the sound bank holds NC_GROWL. Otherwise the admin
            // Beast stays silent.
            if (growl != null)
            {
                _adminGrowl = _adminHolder.AddComponent<AudioSource>();
                _adminGrowl.clip = growl;
                _adminGrowl.spatialBlend = 1f;
                ConfigureGrowlRolloff(_adminGrowl);
                _adminGrowl.minDistance = 3f;
                _adminGrowl.maxDistance = 55f;
                _adminGrowl.volume = 0.95f;
            }
            _adminNextGrowl = Time.time + Random.Range(4f, 9f);
        }

        private void DespawnAdminBeast()
        {
            // Destroying the holder also destroys its rig and audio sources. The fields are nulled
            // so other methods see the Beast as gone. The freeze flag is left for SpawnAdminBeast
            // to reset.
            if (_adminHolder != null) Destroy(_adminHolder);
            _adminHolder = null;
            _adminRig = null;
            _adminBreath = _adminGrowl = null;
            _adminTargetMe = false;
            _adminStepDistance = 0f;
        }

        private static Vector3 GroundPoint(Vector3 point)
        {
            // Casts from 4 units above down over 20 units, so it finds ground between 4 above and
            // 16 below the point, on every layer and ignoring triggers. With no hit, the point is
            // returned unchanged.
            if (Physics.Raycast(point + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 20f, -1, QueryTriggerInteraction.Ignore)) return hit.point;
            return point;
        }

        /// <summary>Disables EVERY renderer of the player except those under <paramref name="keep"/>.</summary>
        private void HideBody(PlayerController player, Transform keep)
        {
            // keep == null means the local player hiding their own body, recorded in _selfHidden.
            // Otherwise it is the carrier under the model, recorded in _hidden.
            List<Renderer> list = keep == null ? _selfHidden : _hidden;
            foreach (Renderer r in player.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that are already off are skipped and never recorded, so restoring
                // leaves them off.
                if (r == null || !r.enabled) continue;
                if (keep != null && r.transform.IsChildOf(keep)) continue;
                r.enabled = false;
                // Once disabled, a renderer is skipped on later frames. The Contains check matters
                // only when the game has re-enabled one that is already listed.
                if (!list.Contains(r)) list.Add(r);
            }
        }

        private void RestoreSelf()
        {
            // Null entries are skipped for renderers destroyed while hidden.
            foreach (Renderer r in _selfHidden) if (r != null) r.enabled = true;
            _selfHidden.Clear();
        }

        private void BuildBeast(PlayerController player)
        {
            // The rig is parented to the carrier's transform, so it follows the player's movement
            // and turning without any copying.
            BeastRig rig = MakeRig(player.transform);
            if (rig == null) return;
            _beastPlayer = player;
            _beast = rig.Go;
            _armL = rig.ArmL;
            _armR = rig.ArmR;
            _legL = rig.LegL;
            _legR = rig.LegR;
            // Seeding the last position avoids a false speed spike on the first animated frame.
            _beastLastPos = player.transform.position;

            _beastBreath = rig.Go.AddComponent<AudioSource>();
            _beastBreath.clip = BreathClip();
            _beastBreath.loop = true;
            _beastBreath.playOnAwake = false;
            _beastBreath.spatialBlend = 1f;
            _beastBreath.rolloffMode = AudioRolloffMode.Linear;
            _beastBreath.minDistance = 2f;
            _beastBreath.maxDistance = 24f;
            // Starts playing at volume 0. UpdatePresence raises it as the local player gets close.
            _beastBreath.volume = 0f;
            _beastBreath.pitch = 0.78f;
            _beastBreath.Play();
            // First growl is delayed 4–9 s after the model appears.
            _nextGrowl = Time.time + Random.Range(4f, 9f);
        }

        /// <summary>Builds the Beast's posed rig under <paramref name="parent"/>: a GameObject whose skinned
        /// mesh is bound to a root and four bones (left arm, right arm, left leg, right leg).</summary>
        public static BeastRig MakeRig(Transform parent)
        {
            // The prepared mesh is built once and shared by every rig. A null return means the
            // model is not loaded yet, and callers retry later.
            if (_beastMesh == null && !PrepareBeastMesh()) return null;
            BeastRig rig = new BeastRig { Go = new GameObject("NecroBeast") };
            Transform root = rig.Go.transform;
            root.SetParent(parent, false);
            // Animate and UpdateAdminBeast rewrite this height every frame from BeastLift, which must
            // stay equal to Lift or the model jumps after its first frame.
            root.localPosition = new Vector3(0f, Visuals.Lift, 0f);
            root.localScale = Vector3.one * BeastScale;
            rig.ArmL = Bone("ArmL", root, ShoulderL);
            rig.ArmR = Bone("ArmR", root, ShoulderR);
            rig.LegL = Bone("LegL", root, HipL);
            rig.LegR = Bone("LegR", root, HipR);

            SkinnedMeshRenderer renderer = rig.Go.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = _beastMesh;
            renderer.sharedMaterial = LycansMod.BatsMod.Models.Material("halloween_beast", 0.2f);
            // The bone order must match the boneIndex values and bind poses in PrepareBeastMesh: 0
            // root, 1 ArmL, 2 ArmR, 3 LegL, 4 LegR.
            renderer.bones = new[] { root, rig.ArmL, rig.ArmR, rig.LegL, rig.LegR };
            renderer.rootBone = root;
            // Fixed bounds of 1.4 pre-scale units (4.2 in world), with updateWhenOffscreen set,
            // keep the skinned model from being culled while its limbs move.
            renderer.updateWhenOffscreen = true;
            renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 1.4f);
            return rig;
        }

        private static Transform Bone(string name, Transform root, Vector3 at)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(root, false);
            bone.localPosition = at;
            return bone;
        }

        /// <summary>Prepares an instance of the mod's mesh for skinning: bone weights by thresholds of the model (left side / right side / legs).</summary>
        private static bool PrepareBeastMesh()
        {
            Mesh shared = LycansMod.BatsMod.Models.Mesh("halloween_beast");
            if (shared == null) return false; // mesh not loaded yet: retried on the next pass
            // Weights are written into a copy, so the source mesh from the model set stays
            // unchanged.
            _beastMesh = Object.Instantiate(shared);
            Vector3[] vertices = _beastMesh.vertices;
            BoneWeight[] weights = new BoneWeight[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 v = vertices[i];
                // sideBlend rises with |x| from 0.09 to 0.17, with lower y from 0.3 to 0.12, and
                // with z from -0.25 to -0.05. For example, (0.15, 0.15, 0) gives 0.75 × 0.833 × 1
                // = 0.625, so that vertex is 0.375 root and 0.625 ArmR.
                float sideBlend = Mathf.InverseLerp(0.09f, 0.17f, Mathf.Abs(v.x))
                    * Mathf.InverseLerp(0.3f, 0.12f, v.y) * Mathf.InverseLerp(-0.25f, -0.05f, v.z);
                // legBlend grows with lower y and lower z and is scaled down by sideBlend. For
                // example, (-0.1, -0.1, -0.1) gives side ≈ 0.094 and leg ≈ 0.706 × 0.615 × 0.906 ≈
                // 0.393, so it binds 0.607 to the root and 0.393 to LegL.
                float legBlend = Mathf.InverseLerp(0.02f, -0.15f, v.y) * Mathf.InverseLerp(-0.02f, -0.15f, v.z) * (1f - sideBlend);
                bool left = v.x < 0f;
                // Each vertex follows the root plus a single limb, whichever blend is larger, and
                // its two weights always sum to 1.
                if (sideBlend >= legBlend)
                    weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f - sideBlend, boneIndex1 = left ? 1 : 2, weight1 = sideBlend };
                else
                    weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f - legBlend, boneIndex1 = left ? 3 : 4, weight1 = legBlend };
            }
            _beastMesh.boneWeights = weights;
            // Each bind pose undoes its bone's rest offset from the root, so at zero rotation the
            // skinned mesh matches the unskinned model.
            _beastMesh.bindposes = new[]
            {
                Matrix4x4.identity,
                Matrix4x4.Translate(-ShoulderL), Matrix4x4.Translate(-ShoulderR),
                Matrix4x4.Translate(-HipL), Matrix4x4.Translate(-HipR),
            };
            return true;
        }

        /// <summary>Four poses from the movement: legs alternate, arms follow, slow breathing.</summary>
        private void Animate()
        {
            Vector3 position = _beastPlayer.transform.position;
            Vector3 delta = position - _beastLastPos;
            delta.y = 0f;
            _beastLastPos = position;
            // Speed is horizontal only, so jumping and falling do not drive the gait.
            float speed = delta.magnitude / Mathf.Max(Time.deltaTime, 0.001f);
            // Eases toward speed / 4 at a rate of 8 per second. For example, a steady 2 units per
            // second settles the gait at 0.5.
            _walkSpeed = Mathf.Lerp(_walkSpeed, Mathf.Clamp01(speed / 4f), 8f * Time.deltaTime);
            // The phase advances at 2.2 rad/s even when standing, so the swing resumes smoothly.
            // At 4 units per second it advances at 6.6 rad/s.
            _walkPhase += Time.deltaTime * (2.2f + speed * 1.1f);
            float swing = Mathf.Sin(_walkPhase) * 28f * _walkSpeed;
            float breathe = Mathf.Sin(Time.time * 1.6f) * 3f;
            _armL.localRotation = Quaternion.Euler(swing + breathe, 0f, 0f);
            _armR.localRotation = Quaternion.Euler(-swing + breathe, 0f, 0f);
            _legL.localRotation = Quaternion.Euler(-swing * 0.8f, 0f, 0f);
            _legR.localRotation = Quaternion.Euler(swing * 0.8f, 0f, 0f);
            // Height is relative to the carrier: BeastLift, plus a bob of up to 0.08 at full gait,
            // plus ±0.012 of breathing.
            _beast.transform.localPosition = new Vector3(0f, BeastLift + Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.08f * _walkSpeed + breathe * 0.004f, 0f);
            // Leans forward up to 6 degrees when walking and rolls ±3 degrees with each stride.
            _beast.transform.localRotation = Quaternion.Euler(6f * _walkSpeed, 0f, Mathf.Sin(_walkPhase) * 3f * _walkSpeed);
        }

        private void UpdatePresence()
        {
            PlayerController local = PlayerController.Local;
            // Presence applies only to a living local player who is not the carrier, during Play.
            // Otherwise it decays to 0.
            bool active = local != null && !local.IsDead && local != _beastPlayer && GameManager.LocalGameState == GameState.EGameState.Play;
            float distance = active ? Vector3.Distance(local.transform.position, _beastPlayer.transform.position) : 99f;
            float target = active ? PresenceAt(distance) : 0f;
            // Rises at 1.8 per second and falls at 2.8 per second, so it takes about 0.56 s to
            // reach full and about 0.36 s to die away.
            _presence = Mathf.MoveTowards(_presence, target, Time.deltaTime * (target > _presence ? 1.8f : 2.8f));
            if (_beastBreath != null)
            {
                // still drops to 0 once the gait passes 0.18, so the breath is heard only while
                // the Beast nearly stands still.
                float still = 1f - Mathf.SmoothStep(0.04f, 0.18f, _walkSpeed);
                // Quadratic in presence. For example, 0.8 while standing gives 0.64 × 0.55 ≈ 0.35.
                _beastBreath.volume = _presence * _presence * still * 0.55f;
                _beastBreath.pitch = 0.74f + 0.05f * Mathf.Sin(Time.time * 0.7f);
            }
            UpdateGrowl(_beast.transform, false);
        }

        private void UpdateTestPresence(bool immediate)
        {
            // Outside Play the preview target is 0, though a nearby admin Beast can still raise it
            // below.
            float target = GameManager.LocalGameState == GameState.EGameState.Play ? _testPresence : 0f;
            PlayerController local = PlayerController.Local;
            if (_adminHolder != null && local != null && !local.IsDead)
            {
                float distance = Vector3.Distance(local.transform.position, _adminHolder.transform.position);
                // The admin Beast's distance counts through the same PresenceAt curve as the real
                // Beast, and the larger value wins.
                target = Mathf.Max(target, PresenceAt(distance));
            }
            // Eases at 2.5 per second, or snaps when called from TestPresence.
            _presence = immediate ? target : Mathf.MoveTowards(_presence, target, Time.deltaTime * 2.5f);
            // The 2D breath source is created the first time the preview turns on and is kept
            // afterwards, at whatever volume presence gives.
            if (_testBreath == null && _testPresence > 0f)
            {
                _testBreath = gameObject.AddComponent<AudioSource>();
                _testBreath.clip = BreathClip();
                _testBreath.loop = true;
                _testBreath.playOnAwake = false;
                _testBreath.spatialBlend = 0f;
                _testBreath.pitch = 0.76f;
                _testBreath.Play();
            }
            if (_testBreath != null)
            {
                _testBreath.volume = _presence * _presence * 0.45f;
                _testBreath.pitch = 0.73f + 0.05f * Mathf.Sin(Time.time * 0.7f);
            }
            // The preview growl plays only while the preview slider is above 0. The admin Beast
            // growls through its own source.
            if (_testPresence > 0f) UpdateGrowl(transform, true);
        }

        private void UpdateGrowl(Transform source, bool preview)
        {
            AudioSource growl = preview ? _testGrowl : _beastGrowl;
            // Created on first use on the given source object. If the bank has no NC_GROWL yet,
            // this returns and tries again next frame.
            if (growl == null)
            {
                AudioClip clip = BankClip("NC_GROWL");
                if (clip == null) return;
                growl = source.gameObject.AddComponent<AudioSource>();
                growl.clip = clip;
                growl.playOnAwake = false;
                growl.loop = false;
                // The preview is 2D, heard the same everywhere. The real growl is 3D and uses the
                // custom rolloff.
                growl.spatialBlend = preview ? 0f : 1f;
                if (!preview) ConfigureGrowlRolloff(growl);
                else growl.rolloffMode = AudioRolloffMode.Linear;
                growl.minDistance = 3f;
                growl.maxDistance = 55f;
                growl.volume = preview ? 0.65f : 0.95f;
                // Routes through the game's SFX mixer group when the audio manager exists, so the
                // game's SFX volume applies.
                growl.outputAudioMixerGroup = AudioManager.Instance != null ? AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.SFX) : null;
                if (preview) _testGrowl = growl;
                else _beastGrowl = growl;
            }
            // Needs presence of at least 0.08, no growl already playing, and the shared cooldown
            // passed. The next growl comes 9–18 s later.
            if (_presence < 0.08f || growl.isPlaying || Time.time < _nextGrowl) return;
            growl.pitch = Random.Range(0.9f, 1.04f);
            growl.Play();
            _nextGrowl = Time.time + Random.Range(9f, 18f);
        }

        private static AudioClip BankClip(string key)
        {
            AudioManager.AudioBank bank = AudioManager.Instance != null ? AudioManager.Instance.soundBank : null;
            // Returns null for a missing manager, a missing bank, or a missing key.
            if (bank == null || bank.dictionary == null || !bank.dictionary.TryGetValue(key, out AudioClip clip)) return null;
            return clip;
        }

        private static void ConfigureGrowlRolloff(AudioSource source)
        {
            // A custom rolloff curve runs over 0..maxDistance. With a maximum of 55, the growl is
            // at 0.82 volume at 6.6 units, 0.34 at 16.5 units, 0.1 at 30 units, and 0 at 55 units.
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.12f, 0.82f), new Keyframe(0.3f, 0.34f), new Keyframe(0.55f, 0.1f), new Keyframe(1f, 0f)));
        }

        /// <summary>How close the Beast is, from 0 (nothing) to 1 (at arm's length).</summary>
        private static float PresenceAt(float distance)
        {
            // Continuous at 20 and at 10, but it drops from 0.08 to 0 beyond 50.
            if (distance > 50f) return 0f;
            // For example, at 35 units (50 − 35)/30 = 0.5 gives 0.29, at 15 units the result is
            // 0.65, and at 5 units it is 0.9.
            if (distance > 20f) return Mathf.Lerp(0.08f, 0.5f, (50f - distance) / 30f);
            if (distance > 10f) return Mathf.Lerp(0.5f, 0.8f, (20f - distance) / 10f);
            return Mathf.Lerp(0.8f, 1f, Mathf.Clamp01((10f - distance) / 10f));
        }

        private void ApplyPresenceShake(Camera cam)
        {
            float intensity = _presence;
            // Embers are updated before the early return, so they stop once presence fades.
            UpdatePresenceParticles(cam, intensity);
            if (cam == null || intensity <= 0.01f) return;

            // At full presence the offset reaches ±0.075 units. At 0.5 it is 0.25 × 0.0465 ≈
            // 0.012, so the shake grows much faster than presence.
            float force = intensity * intensity * Mathf.Lerp(0.018f, 0.075f, intensity);
            // Noise speed rises from 9 to 18 with intensity. Unscaled time keeps it moving
            // whatever the time scale.
            float time = Time.unscaledTime * Mathf.Lerp(9f, 18f, intensity);
            Vector3 local = cam.transform.position;
            // Perlin noise minus 0.5, times 2 × force, gives an offset within ±force on the world
            // x and y axes only.
            cam.transform.position = local + new Vector3(
                Mathf.PerlinNoise(time, 0.31f) - 0.5f,
                Mathf.PerlinNoise(0.73f, time) - 0.5f,
                0f) * (2f * force);
            // Adds a roll of at most ±0.175 degrees at full presence on top of the game's final
            // rotation.
            cam.transform.localRotation *= Quaternion.Euler(0f, 0f,
                (Mathf.PerlinNoise(time * 0.7f, 1.91f) - 0.5f) * intensity * intensity * 0.35f);
        }

        private void UpdatePresenceParticles(Camera cam, float intensity)
        {
            if (cam == null) return;
            // Rebuilt when the camera object changes, since the embers hang from the camera's
            // transform.
            if (_presenceEmbers == null || _presenceCamera != cam) BuildPresenceParticles(cam);

            ParticleSystem.EmissionModule emission = _presenceEmbers.emission;
            // Ranges from 1 to 30 particles per second with presence squared.
            emission.rateOverTime = Mathf.Lerp(1f, 30f, intensity * intensity);
            ParticleSystem.MainModule main = _presenceEmbers.main;
            main.startColor = new Color(0.55f, 0.035f, 0.02f, Mathf.Lerp(0.05f, 0.34f, intensity));
            if (intensity > 0.02f && !_presenceEmbers.isPlaying) _presenceEmbers.Play();
            else if (intensity <= 0.02f && _presenceEmbers.isPlaying) _presenceEmbers.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        private void BuildPresenceParticles(Camera cam)
        {
            if (_presenceEmbers != null) Destroy(_presenceEmbers.gameObject);
            _presenceCamera = cam;
            GameObject bubble = new GameObject("BeastPresenceEmbers");
            bubble.transform.SetParent(cam.transform, false);
            // Placed at least 0.45 units in front of the camera, and always 0.3 beyond the near
            // clip plane so it is never clipped.
            bubble.transform.localPosition = new Vector3(0f, 0f, Mathf.Max(0.45f, cam.nearClipPlane + 0.3f));
            _presenceEmbers = bubble.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem may already be playing. Stopping and clearing it lets
            // it be configured from an empty state.
            _presenceEmbers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _presenceEmbers.main;
            main.loop = true;
            // Local simulation keeps the embers fixed in view as the camera moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.015f, 0.07f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.028f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 48;
            ParticleSystem.EmissionModule emission = _presenceEmbers.emission;
            // Emission starts at 0. UpdatePresenceParticles sets the real rate every frame.
            emission.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = _presenceEmbers.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(0.85f, 0.48f, 0.12f);
            ParticleSystem.VelocityOverLifetimeModule velocity = _presenceEmbers.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.y = new ParticleSystem.MinMaxCurve(0.015f, 0.06f);
            velocity.x = new ParticleSystem.MinMaxCurve(-0.025f, 0.025f);
            ParticleSystem.ColorOverLifetimeModule color = _presenceEmbers.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            // Embers fade in by 25% of their life, peak bright red near 55%, and fade out at the
            // end.
            gradient.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(new Color(0.35f, 0.015f, 0.01f), 0f),
                    new GradientColorKey(new Color(0.95f, 0.12f, 0.035f), 0.55f),
                    new GradientColorKey(new Color(0.18f, 0f, 0f), 1f),
                },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.7f, 0.25f), new GradientAlphaKey(0.45f, 0.72f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;

            ParticleSystemRenderer renderer = bubble.GetComponent<ParticleSystemRenderer>();
            // Queue 3190 draws the embers after the ritual circle's 3100.
            renderer.material = new Material(Shader.Find("Sprites/Default")) { mainTexture = PresenceDot(), renderQueue = 3190 };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _presenceEmbers.Play();
        }

        private static Texture2D PresenceDot()
        {
            // Built once and reused by the embers, the blobs and the eyes.
            if (_presenceDot != null) return _presenceDot;
            const int n = 32;
            _presenceDot = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color32[] pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    // Soft radial falloff, (1 − r)^2.2. At r = 0.5 alpha is about 0.22, or byte
                    // 55.
                    float a = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy)), 2.2f);
                    pixels[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            _presenceDot.SetPixels32(pixels);
            _presenceDot.Apply();
            return _presenceDot;
        }

        /// <summary>Low breath: low tones modulated by slow sinusoidal swells. Looping, generated once.</summary>
        private static AudioClip BreathClip()
        {
            // Generated once and shared. The clip is 5 s of mono at 22050 Hz, which is 110250
            // samples.
            if (_breathClip != null) return _breathClip;
            const int sampleRate = 22050, seconds = 5;
            float[] data = new float[sampleRate * seconds];
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)sampleRate;
                // The swell has a period of 2.5 s, so the clip holds two breaths and ends on the
                // same phase it starts with, which lets it loop without a click.
                float swell = Mathf.Pow(Mathf.Clamp01((Mathf.Sin(t * Mathf.PI * 0.8f - 1.1f) + 1f) * 0.5f), 1.7f);
                // Tones of 43, 57 and 83 Hz each complete whole cycles in 5 s, which also loops
                // seamlessly.
                float tone = Mathf.Sin(t * Mathf.PI * 2f * 43f) + 0.45f * Mathf.Sin(t * Mathf.PI * 2f * 57f) + 0.20f * Mathf.Sin(t * Mathf.PI * 2f * 83f);
                // The peak stays below 1.65 × 0.075 ≈ 0.12, leaving headroom for the source
                // volume.
                data[i] = tone * swell * 0.075f;
            }
            _breathClip = AudioClip.Create("NC_BEAST_BREATH", data.Length, 1, sampleRate, false);
            _breathClip.SetData(data, 0);
            return _breathClip;
        }

        private void ClearBeast()
        {
            // Returns the carrier's hidden renderers and skips any that were destroyed meanwhile.
            foreach (Renderer r in _hidden) if (r != null) r.enabled = true;
            _hidden.Clear();
            // Destroying the model also destroys its breath and growl sources, so only the
            // references are cleared below.
            if (_beast != null) Destroy(_beast);
            _beast = null;
            _beastPlayer = null;
            _beastBreath = null;
            _beastGrowl = null;
            // Zeroing presence ends the shake, embers and overlay immediately instead of letting
            // them decay.
            _presence = 0f;
        }

        // ------------------------------------------------------------------ Knife

        private void UpdateKnife(NecroState state, PlayerController local, int phase)
        {
            // Lookup is skipped when the state is not live, which hides the knife.
            PlayerController necromancer = state != null && state.Object != null && state.Object.IsValid
                ? LycansMods.Shared.PlayerLookup.ByIndex(state.Necro) : null;

            // Visible to everyone, in hand or thrown.
            if ((phase != NecroState.Invoked && phase != NecroState.Ended) || necromancer == null || necromancer.IsDead)
            {
                if (_knife != null) _knife.SetActive(false);
                return;
            }
            // The knife object is built once and then only shown or hidden.
            if (_knife == null) _knife = BuildKnife();
            _knife.SetActive(true);

            if (state.Knife == NecroState.KnifeHeld)
            {
                // The local Necromancer sees the knife on the camera. Everyone else sees it on a
                // hand bone, or on the body root when no hand bone is found.
                Camera cam = necromancer == local ? View() : null;
                Transform hand = cam != null ? cam.transform : Hand(necromancer);
                if (_knife.transform.parent != hand) _knife.transform.SetParent(hand, false);
                _knife.transform.localPosition = cam != null ? new Vector3(0.3f, -0.28f, 0.62f)
                    : (hand == necromancer.transform ? new Vector3(0.3f, 1.05f, 0.35f) : Vector3.zero);
                _knife.transform.localRotation = cam != null ? Quaternion.Euler(-12f, -8f, 0f) : Quaternion.identity;
                float k = Mathf.Max(0.0001f, hand.lossyScale.x);
                // Dividing by the hand's lossy scale keeps the world size at 0.55 or 0.8 units.
                // For example, a hand with lossy scale 0.01 gets localScale 80.
                _knife.transform.localScale = Vector3.one * ((cam != null ? 0.55f : 0.8f) / k);
                // Tracking the drawn position while held makes a throw start from the hand instead
                // of gliding in from an old spot.
                _knifeShown = _knife.transform.position;
                return;
            }

            if (_knife.transform.parent != null)
            {
                // Detached once on leaving the hand, with its scale reset because there is no
                // longer a parent scale to cancel.
                _knife.transform.SetParent(null, false);
                _knife.transform.localScale = Vector3.one * 0.8f;
            }
            Vector3 target = state.KnifePos;
            // Jumps that exceed 6 units, such as a return to the owner, snap to the target.
            // Otherwise the knife eases at rate 20: at 60 fps, 1 − e^−0.333 ≈ 0.28 of the gap per
            // frame, whatever the frame rate.
            _knifeShown = Vector3.Distance(_knifeShown, target) > 6f ? target
                : Vector3.Lerp(_knifeShown, target, 1f - Mathf.Exp(-Time.deltaTime * 20f));
            if (state.Knife == NecroState.KnifeFlying)
            {
                // Spins 1080 degrees per second, which is three turns per second, around its own x
                // axis.
                _spin += Time.deltaTime * 1080f;
                // A direction that is near zero falls back to world forward, since LookRotation
                // needs a non-zero vector.
                Vector3 dir = state.KnifeDir.sqrMagnitude > 0.01f ? state.KnifeDir : Vector3.forward;
                _knife.transform.SetPositionAndRotation(_knifeShown, Quaternion.LookRotation(dir) * Quaternion.Euler(_spin, 0f, 0f));
            }
            else
            {
                // A planted knife rests tilted and 0.12 units up, so it reads as stuck in the
                // ground.
                _knife.transform.SetPositionAndRotation(_knifeShown + Vector3.up * 0.12f, Quaternion.Euler(110f, 30f, 0f));
            }
        }

        private static Transform Hand(PlayerController p)
        {
            // Takes the first match in GetComponentsInChildren order, which includes inactive
            // children. The name test is case-insensitive.
            foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name.ToLowerInvariant();
                if (name.Contains("hand") && (name.Contains("right") || name.EndsWith(".r") || name.EndsWith("_r") || name.EndsWith(" r"))) return t;
            }
            // Falls back to the root, which UpdateKnife recognises in order to apply its body
            // offset.
            return p.transform;
        }

        private static GameObject BuildKnife()
        {
            GameObject root = new GameObject("NecroKnife");

            // Falls back to Standard when the URP Lit shader is not found.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Material steel = new Material(shader) { color = new Color(0.78f, 0.80f, 0.84f) };
            steel.SetFloat("_Metallic", 0.9f);
            steel.SetFloat("_Smoothness", 0.75f);
            Material blood = new Material(shader) { color = new Color(0.28f, 0.05f, 0.06f) };
            Material iron = new Material(shader) { color = new Color(0.20f, 0.18f, 0.16f) };
            // Four colliderless cubes along +z: blade, a tip turned 45 degrees into a diamond
            // point, a crossguard and a handle.
            Piece("Blade", new Vector3(0f, 0f, 0.13f), new Vector3(0.035f, 0.006f, 0.20f), steel);
            Piece("Tip", new Vector3(0f, 0f, 0.24f), new Vector3(0.025f, 0.006f, 0.025f), steel, new Vector3(0f, 45f, 0f));
            Piece("Guard", new Vector3(0f, 0f, 0.025f), new Vector3(0.09f, 0.016f, 0.016f), iron);
            Piece("Handle", new Vector3(0f, 0f, -0.045f), new Vector3(0.024f, 0.024f, 0.11f), blood);
            return root;

            void Piece(string name, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default)
            {
                GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(piece.GetComponent<Collider>());
                piece.name = name;
                piece.transform.SetParent(root.transform, false);
                piece.transform.localPosition = pos;
                piece.transform.localScale = scale;
                piece.transform.localRotation = Quaternion.Euler(euler);
                piece.GetComponent<Renderer>().sharedMaterial = m;
            }
        }

        // ---------------------------------------------------------------- Announcements & HUD

        public static void OnAnnounce(PlayerController about, int message)
        {
            PlayerController local = PlayerController.Local;
            NecroState state = State;
            // Returning here also skips recording the winners in the MsgVictory case when messages are off.
            if (!Plugin.ShowMessages) return;
            // Message ids are Plugin constants. An unknown id shows nothing.
            switch (message)
            {
                case Plugin.MsgInvoked:
                    Cinematic.ShowTitle();
                    // The Invoked toast has three audiences: the Beast, the Necromancer (with the
                    // blood interval and the throw key), and everyone else.
                    if (about != null && about == local) ModToast.Show(Translations.Text("Tu es <b><color=#d42a1e>la Bête</color></b> : tue tout le monde, sauf ton maître le Nécromancien. Sans meurtre, la soif de sang vous tuera.", "You are <b><color=#d42a1e>the Beast</color></b>: kill everyone except your master, the Necromancer. Without kills, bloodthirst will kill you both."), 10f);
                    else if (state != null && local != null && state.Necro == local.Index) ModToast.Show(Translations.Text("La Bête est invoquée ! Nourris-la de sang (un meurtre toutes les " + (int)Plugin.BloodSeconds + " s). [" + Plugin.ThrowKey + "] lancer le couteau.", "The Beast is summoned! Feed it blood (a kill every " + (int)Plugin.BloodSeconds + " s). [" + Plugin.ThrowKey + "] throw the knife."), 10f);
                    else ModToast.Show(Translations.Text("<b><color=#d42a1e>La Bête a été invoquée !</color></b> Unissez-vous pour l'abattre.", "<b><color=#d42a1e>The Beast has been summoned!</color></b> Unite to bring it down."), 9f);
                    break;
                case Plugin.MsgFailed:
                    if (about != null && about == local) ModToast.Show(Translations.Text("Le meeting commence : le pacte est rompu. Tu ne peux plus gagner.", "The meeting begins: the pact is broken. You can no longer win."), 8f);
                    break;
                case Plugin.MsgStarved:
                    ModToast.Show(Translations.Text("La soif de sang a eu raison du Nécromancien et de sa Bête.", "Bloodthirst has claimed the Necromancer and his Beast."), 8f);
                    break;
                case Plugin.MsgBeastDead:
                    ModToast.Show(Translations.Text("<b>La Bête est tombée !</b> Le temps reprend son cours.", "<b>The Beast has fallen!</b> Time flows again."), 8f);
                    break;
                case Plugin.MsgVictory:
                    // Records the Necromancer and the Beast as the round's solo winners.
                    if (state != null) Achievements.SetSoloWinners(new int[] { state.Necro, state.Beast });
                    ModToast.Show(Translations.Text("<b><color=#b55ce0>Le Nécromancien et sa Bête</color></b> ont exterminé le village !", "<b><color=#b55ce0>The Necromancer and his Beast</color></b> have wiped out the village!"), 10f);
                    break;
            }
        }

        private void OnGUI()
        {
            NecroState state = State;
            PlayerController local = PlayerController.Local;
            // The preview and admin overlay is drawn whatever the state, but only in Play with a
            // local player.
            if (_testPresence > 0f || _adminHolder != null)
            {
                if (local != null && GameManager.LocalGameState == GameState.EGameState.Play) { Styles(); PresenceVfx(Screen.width, Screen.height); }
            }
            // HUD below needs a live state, a local player and a phase other than None.
            if (state == null || state.Object == null || !state.Object.IsValid || local == null || state.Phase == NecroState.None) return;
            switch (GameManager.LocalGameState)
            {
                case GameState.EGameState.Play:
                case GameState.EGameState.End:
                    Styles();
                    // u scales sizes drawn for a 1080-pixel-high screen. At 1440 pixels, u ≈ 1.33
                    // and the health bar is about 693 pixels wide.
                    float sw = Screen.width, sh = Screen.height, u = sh / 1080f;
                    bool isNecro = state.Necro == local.Index, isBeast = state.IsBeast(local);
                    // Beast nearby: presence (vignette, throbbing, vision tunnel) for everyone but the Beast.
                    if (!isBeast && state.Phase == NecroState.Invoked) PresenceVfx(sw, sh);
                    if (state.Phase == NecroState.Invoked)
                    {
                        float barW = 520f * u, barH = 22f * u, barX = (sw - barW) / 2f, barY = 70f * u;
                        // The Beast's health bar.
                        if (Plugin.ShowHealthBar)
                        {
                            Label(new Rect(0f, barY - 30f * u, sw, 26f * u), "<b>LA BÊTE</b>", _big, new Color(0.95f, 0.30f, 0.25f));
                            // Fill is BeastHp / MaxHp. Bar clamps it, so an overshoot draws a full
                            // bar.
                            Bar(new Rect(barX, barY, barW, barH), state.BeastHp / (float)Ritual.MaxHp, new Color(0.75f, 0.08f, 0.06f));
                            Label(new Rect(barX, barY, barW, barH), state.BeastHp + " / " + Ritual.MaxHp, _small, Color.white);
                        }
                        // Bloodthirst — the Beast's bloodthirst.
                        if (Plugin.ShowMessages && (isNecro || isBeast))
                        {
                            // Seconds left before bloodthirst, from the ritual's shared clock,
                            // floored at 0.
                            float left = Mathf.Max(0f, state.BloodUntil - Ritual.Now(state));
                            // Below 20 s the bar blinks, on for 0.3 s out of every 0.6 s.
                            bool blink = left < 20f && Mathf.Repeat(Time.time, 0.6f) < 0.3f;
                            Bar(new Rect(barX + barW * 0.15f, barY + barH + 14f * u, barW * 0.7f, barH * 0.6f), left / Plugin.BloodSeconds,
                                blink ? new Color(1f, 0.2f, 0.2f) : new Color(0.45f, 0.02f, 0.05f));
                            Label(new Rect(0f, barY + barH + 30f * u, sw, 24f * u), "Soif de sang : <b>" + Mathf.CeilToInt(left) + " s</b>", _small, new Color(1f, 0.6f, 0.55f));
                        }
                    }
                    string line = null;
                    // Instructions for the Necromancer and for the Beast.
                    if (isNecro && !local.IsDead)
                    {
                        if (state.Phase == NecroState.Pending)
                        {
                            line = "<color=#c98bff>Sacrifie un joueur dans ton cercle avant le meeting</color> · cercle à <b>"
                                + Mathf.RoundToInt(Vector3.Distance(local.transform.position, state.Circle)) + " m</b>";
                            // The refusal shows while the reason keeps arriving and for 0.3 s
                            // after the last one.
                            if (_blockedText != null && Time.time - _blockedShownAt < 0.3f)
                                line += "\n<color=#ff8a7a>Sacrifice impossible : " + _blockedText + "</color>";
                        }
                        else if ((state.Phase == NecroState.Invoked || state.Phase == NecroState.Ended) && state.Knife == NecroState.KnifeHeld) line = "<color=#c98bff>[Clic]</color> poignarder · <color=#c98bff>[" + Plugin.ThrowKey + "]</color> lancer le couteau";
                        else if (state.Knife == NecroState.KnifeFlying || state.Knife == NecroState.KnifePlanted)
                        {
                            line = "<color=#c98bff>Couteau lancé</color> à <b>" + Mathf.RoundToInt(Vector3.Distance(local.transform.position, state.KnifePos))
                                + " m</b> : va le reprendre, ou il revient dans <b>" + Mathf.CeilToInt(Mathf.Max(0f, state.KnifeReturnAt - Ritual.Now(state))) + " s</b>";
                        }
                        // The bond line is appended under any other line, or stands alone.
                        if (state.Bonded) line = (line != null ? line + "\n" : "") + "<color=#c98bff>Lien mental</color> : ta Bête t'entend partout";
                    }
                    else if (isBeast)
                    {
                        // Falls back to "?" when the master's player cannot be found.
                        string beastLine = "<color=#ff6b5e>Tu es la Bête</color> · [Clic] dévorer · ton maître : <b>" + (LycansMods.Shared.PlayerLookup.ByIndex(state.Necro)?.PlayerData.Username.ToString() ?? "?") + "</b>";
                        line = beastLine + "\n<color=#ff6b5e>Lien mental</color> : ton maître t'entend partout";
                    }
                    // Drawn at 84% of screen height, and only when messages are enabled.
                    if (Plugin.ShowMessages && line != null) Label(new Rect(0f, sh * 0.84f, sw, 60f * u), line, _small, Color.white);
                    break;
            }
        }

        private void Styles()
        {
            // Styles are built once. Font sizes follow the screen height at that moment: 27 and 19
            // pixels at 1080.
            if (_big != null) return;
            _big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(Screen.height / 40f), richText = true };
            _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(Screen.height / 58f), richText = true };
            _white = Texture2D.whiteTexture;
        }

        private void PresenceVfx(float w, float h)
        {
            // Nothing is drawn at presence 0.01 or below.
            if (_presence <= 0.01f) return;

            // A heartbeat between 0.8 and 1.0 that quickens from 1.8 to 3.4 rad/s as presence
            // rises.
            float beat = 0.9f + 0.1f * Mathf.Sin(Time.unscaledTime * Mathf.Lerp(1.8f, 3.4f, _presence));
            float strength = _presence * _presence * beat;
            // The vignette's alpha is presence squared times the beat times 0.72, so at half
            // presence it is at most 0.18.
            GUI.color = new Color(1f, 1f, 1f, strength * 0.72f);
            GUI.DrawTexture(new Rect(0, 0, w, h), PresenceVignette());

            // The blobs, the flash and part of the eye colour start only above presence 0.3 and
            // reach full strength at 1.
            float intensity = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 1f, _presence));
            // Six dark blobs alternate sides (odd indices on the right). Their sizes are 0.34,
            // 0.42 and 0.50 of the screen height, and each drifts on its own clock.
            for (int i = 0; i < 6; i++)
            {
                float t = Time.unscaledTime * (0.14f + i * 0.013f) + i * 1.73f;
                bool right = (i & 1) != 0;
                float size = h * (0.34f + (i % 3) * 0.08f);
                // About half of each blob hangs off-screen, breathing in and out by 8% of its
                // size.
                float edge = right ? w - size * (0.52f + 0.08f * Mathf.Sin(t)) : -size * (0.48f + 0.08f * Mathf.Sin(t));
                // Vertical drift ping-pongs between 8% and 66% of the height.
                float y = h * (0.08f + 0.58f * Mathf.PingPong(t * 0.37f, 1f)) - size * 0.5f;
                GUI.color = new Color(0.24f, 0.008f, 0.012f, intensity * (0.12f + 0.035f * (i % 3)));
                GUI.DrawTexture(new Rect(edge, y, size, size), PresenceDot());
            }

            // Non-zero only when the sine exceeds about 0.36, and the fourth power makes short
            // pulses, roughly every 1.96 s.
            float flash = Mathf.Pow(Mathf.Clamp01(Mathf.Sin(Time.unscaledTime * 3.2f) * 1.8f - 0.65f), 4f);
            GUI.color = new Color(0.12f, 0f, 0.005f, intensity * flash * 0.18f);
            GUI.DrawTexture(new Rect(0, 0, w, h), PresenceVignette());

            // A pair of red eyes appears near a peripheral edge while the creature is immediately near.
            float eyeStage = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.76f, 1f, _presence));
            // In each 4.6 s cycle, the eyes fade in between 0.25 s and 0.7 s and fade out between
            // 1.25 s and 1.8 s.
            float cycle = Mathf.Repeat(Time.unscaledTime, 4.6f);
            float eyeVisibility = eyeStage * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.7f, cycle))
                * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.25f, 1.8f, cycle)));
            if (eyeVisibility > 0.01f)
            {
                // Cycles through four spots: 0 high left at 8%, 1 high right at 88%, 2 low left at
                // 18%, 3 low right at 76%.
                int slot = Mathf.FloorToInt(Time.unscaledTime / 4.6f) % 4;
                float eyeX = slot >= 2 ? (slot == 2 ? w * 0.18f : w * 0.76f) : (slot == 0 ? w * 0.08f : w * 0.88f);
                float eyeY = slot < 2 ? h * 0.38f : h * 0.72f;
                // Eyes are at least 10 pixels wide and 0.58 as tall as they are wide. The second
                // eye starts 1.35 widths to the right.
                float eyeWidth = Mathf.Max(10f, h * 0.022f), spacing = eyeWidth * 1.35f;
                GUI.color = new Color(1f, 0.015f, 0.005f, eyeVisibility * (0.55f + flash * 0.35f));
                GUI.DrawTexture(new Rect(eyeX, eyeY, eyeWidth, eyeWidth * 0.58f), PresenceDot());
                GUI.DrawTexture(new Rect(eyeX + spacing, eyeY, eyeWidth, eyeWidth * 0.58f), PresenceDot());
            }

            // GUI.color is global, so it is reset for any GUI code that draws after this.
            GUI.color = Color.white;
        }

        private Texture2D PresenceVignette()
        {
            // Built once at 256×144 (16:9) and stretched over the screen.
            if (_presenceVignette != null) return _presenceVignette;
            _presenceVignette = new Texture2D(256, 144, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color32[] pixels = new Color32[256 * 144];
            for (int y = 0; y < 144; y++)
                for (int x = 0; x < 256; x++)
                {
                    float nx = Mathf.Abs((x + 0.5f) / 256f * 2f - 1f), ny = Mathf.Abs((y + 0.5f) / 144f * 2f - 1f);
                    // Uses the larger of the powered x and y distances, so the darkening hugs the
                    // screen edges in a rounded-rectangle shape.
                    float distance = Mathf.Max(Mathf.Pow(nx, 2.4f), Mathf.Pow(ny, 2.1f));
                    // Clear inside 0.38 and rising to an alpha of 215/255 at the edges, in a very
                    // dark red.
                    float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.38f, 1f, distance));
                    pixels[y * 256 + x] = new Color32(34, 0, 2, (byte)(alpha * 215f));
                }
            _presenceVignette.SetPixels32(pixels);
            _presenceVignette.Apply();
            return _presenceVignette;
        }

        private void Label(Rect r, string text, GUIStyle style, Color color)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            // The shadow is drawn 2 pixels down and right with the colour tags stripped, so it
            // stays black while bold tags still match the text.
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), System.Text.RegularExpressions.Regex.Replace(text, "<color=[^>]+>|</color>", ""), style);
            GUI.color = color;
            GUI.Label(r, text, style);
            GUI.color = Color.white;
        }

        private void Bar(Rect r, float fill, Color color)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            // A 3-pixel black frame, then a dark track, then the fill clamped to 0..1.
            GUI.DrawTexture(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), _white);
            GUI.color = new Color(0.15f, 0.05f, 0.05f, 0.9f);
            GUI.DrawTexture(r, _white);
            GUI.color = color;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fill), r.height), _white);
            GUI.color = Color.white;
        }

        private static Camera View()
        {
            PlayerController local = PlayerController.Local;
            Camera cam = local != null && local.LocalCameraHandler != null ? local.LocalCameraHandler.LocalCamera : null;
            // Uses the local player's camera when it is active. Otherwise it falls back to
            // Camera.main, which may be null.
            return cam != null && cam.isActiveAndEnabled ? cam : Camera.main;
        }

        /// <summary>
        /// Holds the object created by MakeRig and its four bones, shared by the carrier's model
        /// and the admin Beast.
        /// </summary>
        internal sealed class BeastRig
        {
            public GameObject Go;
            public Transform ArmL;
            public Transform ArmR;
            public Transform LegL;
            public Transform LegR;
        }
    }
}
