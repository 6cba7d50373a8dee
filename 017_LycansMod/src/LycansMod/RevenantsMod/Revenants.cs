/*
 * Lets a dead player fly a floating ghost while the mod's round runs, and draws every active
 * revenant for everyone who can see them. Each frame Update checks whether the round has just
 * started, announcing it once. It then checks whether the local player is dead and marked active
 * in the shared RevenantState, switches piloting on or off, steers the local ghost and syncs the
 * ghost visuals. While piloting, a hook on the camera handler's LateUpdate swaps the normal camera
 * for a third-person view set by PlaceCamera, and a separate AudioListener follows the ghost.
 * Movement and actions go out through Plugin.SendMove and Plugin.SendAct, and OnGUI draws the
 * chill flash and the ghost HUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Fusion;
using Managers;
using UnityEngine;
using LycansMod.BatsMod;
using LycansMods.Shared;

namespace LycansMod.RevenantsMod
{
    /// <summary>
    /// Revenants: a player who died comes BACK as a ghost. It has no body
    /// and floats, drifting through the village as a pale mist. It has its
    /// own camera and its own ears. It cannot kill anyone. What it can do:
    ///   wail       : a howl of grief, on a cooldown;
    ///   haunting   : near a door, the door creaks; near a lantern, the
    ///                lantern is blown out. It has a short cooldown so it
    ///                can't be spammed;
    ///   chill      : brushing a living player frosts their screen for a
    ///                moment and plays a cold sound. It scares, it doesn't harm.
    /// A lantern's light drives the ghost away.
    /// </summary>
    internal sealed class Revenants : MonoBehaviour
    {
        /// <summary>
        /// Uniform scale of the ghost mesh; Animate makes it breathe around this value by up to 3 %
        /// on x and 4 % on y.
        /// </summary>
        private const float Scale = 2.35f;
        /// <summary>
        /// Default hover height above the ground. It is also the drop TerrainY assumes when its
        /// raycast hits nothing, so Hover with this height gives p.y back.
        /// </summary>
        public  const float BaseHeight = 1.525f;
        private const float Speed = 5.5f;
        /// <summary>
        /// Units per second added by Space or removed by LeftControl; Pilot then clamps the height
        /// to MinHeight..MaxHeight.
        /// </summary>
        private const float ClimbSpeed = 2f;
        private const float MinHeight = 0.725f;
        private const float MaxHeight = 5.525f;
        /// <summary>
        /// Cooldowns in seconds, checked against Time.time through _wailReady and _hauntReady.
        /// </summary>
        private const float WailCooldown = 10f;
        private const float HauntCooldown = 6f;

        /// <summary>
        /// Set by Install; the camera hook reads it to decide whether to take over the camera.
        /// </summary>
        private static Revenants _instance;
        /// <summary>
        /// Ghost visuals keyed by player index. An entry fades out and is removed once its index is
        /// no longer active.
        /// </summary>
        private readonly Dictionary<int, Ghost> _ghosts = new();

        /// <summary>
        /// Loaded once by Prepare; _template is the shared transparent material that each Ghost
        /// copies.
        /// </summary>
        private Mesh _mesh;
        private Material _template;
        /// <summary>
        /// True while the local dead player steers a ghost; it drives the camera hook, the HUD and
        /// the listener swap.
        /// </summary>
        private bool _piloting;
        /// <summary>
        /// Last frame's running flag, so Announce fires only when running goes from false to true.
        /// </summary>
        private bool _wasRunning;
        /// <summary>
        /// Local ghost position; Pilot eases its y toward the ground plus _height.
        /// </summary>
        private Vector3 _pos;
        private float _yaw, _pitch = 12f, _height = BaseHeight;
        /// <summary>
        /// Earliest Time.time at which the next move update may be sent.
        /// </summary>
        private float _nextSend;
        private float _wailReady, _hauntReady;
        /// <summary>
        /// Time.time until which the return title is shown, 3.5 s after piloting starts.
        /// </summary>
        private float _titleUntil;
        /// <summary>
        /// Time.time until which the frost overlay shows, set 1.6 s ahead by OnTouched.
        /// </summary>
        private float _chillUntil;
        /// <summary>
        /// Object carrying the ghost's own AudioListener while piloting.
        /// </summary>
        private GameObject _ears;
        /// <summary>
        /// Cached result of HauntTarget, refreshed every 0.3 s. Null hides the haunt prompt and
        /// disables the haunt key.
        /// </summary>
        private string _hauntHint;
        private float _nextHintScan;
        /// <summary>
        /// Created on the first OnGUI call and sized from the screen height at that moment.
        /// </summary>
        private GUIStyle _big, _small, _hint;

        public static void Install(GameObject host)
        {
            // Adds the behaviour to the host object and keeps it for the camera hook.
            _instance = host.AddComponent<Revenants>();
            // While piloting, the game's camera LateUpdate is skipped and the camera is placed
            // behind the ghost; otherwise the original runs unchanged.
            On.LocalCameraHandler.LateUpdate += (orig, self) =>
            {
                if (_instance != null && _instance._piloting && self != null && self.LocalCamera != null)
                { _instance.PlaceCamera(self.LocalCamera); return; }
                orig(self);
            };
        }

        /// <summary>Float above whatever ground is below, so the ghost never
        /// falls through a spawn that has no floor.</summary>
        public static float Hover(Vector3 p, float height)
        {
            // Returns p.y unchanged when TerrainY gives NaN, which happens when terrains exist but
            // none of them covers p.
            float y = TerrainY(p);
            return float.IsNaN(y) ? p.y : y + height;
        }

        private static float TerrainY(Vector3 p)
        {
            // Takes the first active terrain whose XZ bounds contain p. SampleHeight is relative
            // to the terrain's origin, so o.y is added to get a world height.
            foreach (var t in Terrain.activeTerrains)
            {
                if (t == null || t.terrainData == null) continue;
                Vector3 o = t.transform.position, s = t.terrainData.size;
                if (p.x >= o.x && p.x <= o.x + s.x && p.z >= o.z && p.z <= o.z + s.z)
                    return t.SampleHeight(p) + o.y;
            }
            // Terrains exist but p lies outside all of them. NaN tells callers to leave the height
            // alone.
            if (Terrain.activeTerrains.Length != 0) return float.NaN;
            // No terrain: raycast to the collider beneath, so a revenant
            // hovers over a wooden floor.
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 60f,
                                ~0, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            // Nothing lies within 60 units below a point 3 units above p, so ground is assumed
            // BaseHeight below p.
            return p.y - BaseHeight;
        }

        /// <summary>A ghost brushed someone. The living player gets chilled.</summary>
        public static void OnTouched(PlayerController victim, int ghost)
        {
            if (victim == null) return;
            // Plays one of two touch sounds at random, one unit above the victim. Any audio
            // exception is swallowed so the chill still applies.
            try { AudioManager.PlayPosition(UnityEngine.Random.value < 0.5f ? "REV_TOUCH" : "REV_TOUCH2",
                       victim.transform.position + Vector3.up, AudioManager.MixerTarget.SFX, 14f, 0.9f); }
            catch { }
            // Only the local victim gets the frost overlay; OnGUI fades it out over 1.6 s.
            if (_instance != null && victim == PlayerController.Local)
                _instance._chillUntil = Time.time + 1.6f;
        }

        // ---------------------------------------------------------------- network

        private void Update()
        {
            // s is the shared state. Show receives it only while the mode runs, and null
            // otherwise.
            bool running = Plugin.Running(out var s);
            var local = PlayerController.Local;
            if (local != null)
            {
                // A local player whose network object is missing or invalid counts as absent.
                if (local.Object == null || !local.Object.IsValid) local = null;
            }

            if (running && !_wasRunning) Announce(local, s);
            _wasRunning = running;

            // Piloting needs both death and an active slot for this index, and it ends as soon as
            // either one lapses.
            bool dead = running && local != null && local.IsDead && s.Active(local.Index);
            if (dead && !_piloting) StartPiloting(local, s);
            else if (!dead && _piloting) StopPiloting(local);

            // Reached only when dead was true this frame, so local is non-null here.
            if (_piloting) Pilot(local);
            // Show runs every frame, even when the mode is off, so that existing ghosts can fade
            // out.
            Show(running ? s : null, local);
        }

        private void Announce(PlayerController local, RevenantState s)
        {
            // A dead, active player hears the rise sound at full volume and sees the title instead
            // of a toast. The living hear it at 0.7 and get a 6 s toast.
            bool dead = local != null && local.IsDead && s.Active(local.Index);
            AudioManager.Play("REV_RISE", AudioManager.MixerTarget.SFX, dead ? 1f : 0.7f);
            if (!dead) ModToast.Show(Translations.Text(
                "Un froid de tombe… <b><color=#b9f5e4>les morts reviennent hanter le village</color></b>.",
                "A graveyard chill… <b><color=#b9f5e4>the dead return to haunt the village</color></b>."), 6f);
        }

        private void StartPiloting(PlayerController local, RevenantState s)
        {
            _piloting = true;
            // Starts from the position and yaw stored in the state for this player, with the
            // default pitch and height and both cooldowns ready.
            _pos = s.Pos(local.Index);
            _yaw = s.Yaw(local.Index);
            _pitch = 12f;
            _height = BaseHeight;
            _wailReady = _hauntReady = 0f;
            _titleUntil = Time.time + 3.5f;
            // The ghost gets a fresh listener, and the spectated pawn's listener is muted next so
            // that only one stays enabled.
            _ears = new GameObject("RevenantEars");
            _ears.AddComponent<AudioListener>();
            MuteSpectated(local);
            LycansMods.Shared.Log.Info("[Revenants] Tu reviens d'entre les morts.");
        }

        private void StopPiloting(PlayerController local)
        {
            _piloting = false;
            // Removes the ghost's listener and re-enables the spectated pawn's listener if it can
            // still be reached.
            if (_ears != null) Destroy(_ears);
            _ears = null;
            var cam = local != null ? local.LocalCameraHandler : null;
            if (cam != null && cam.PovPlayer != null && cam.PovPlayer.AudioListener != null)
                cam.PovPlayer.AudioListener.enabled = true;
        }

        /// <summary>Only one AudioListener may be enabled, and Unity logs an
        /// error for each extra one. Mute the listener on the pawn being
        /// spectated.</summary>
        private static void MuteSpectated(PlayerController local)
        {
            var cam = local != null ? local.LocalCameraHandler : null;
            var l = cam != null && cam.PovPlayer != null ? cam.PovPlayer.AudioListener : null;
            // Pilot also calls this every frame, so a listener found enabled there is turned off
            // again.
            if (l != null && l.enabled)
                l.enabled = false;
        }

        // ---------------------------------------------------------------- pilot

        private void Pilot(PlayerController local)
        {
            MuteSpectated(local);
            float dt = Time.deltaTime;
            var cam = local.LocalCameraHandler;
            if (cam != null)
            {
                // Uses the game's own look input and rotation speed so the ghost turns like the
                // normal camera; pitch stays within -60..75 degrees.
                var look = cam._viewInput;
                _yaw += look.x * cam._rotationSpeed * dt;
                _pitch = Mathf.Clamp(_pitch + look.y * cam._rotationSpeed * dt, -60f, 75f);
            }

            Vector2 mv = InputManager.Instance != null ? InputManager.Instance.MoveInput : Vector2.zero;
            // Rotates the 2D move input by yaw only, so forward means the direction the camera
            // faces on the horizontal plane.
            Vector3 dir = Quaternion.Euler(0, _yaw, 0) * new Vector3(mv.x, 0, mv.y);
            if (Input.GetKey(KeyCode.Space)) _height += ClimbSpeed * dt;
            if (Input.GetKey(KeyCode.LeftControl)) _height -= ClimbSpeed * dt;
            _height = Mathf.Clamp(_height, MinHeight, MaxHeight);

            // ClampMagnitude stops diagonal input from moving faster: input (1,1) has length 1.41
            // and is cut to 1, so the ghost moves at most 5.5 units per second.
            Vector3 next = _pos + Vector3.ClampMagnitude(dir, 1f) * Speed * dt;
            // A lantern's glow drives the ghost off instead of letting it in.
            var lit = CandleHooks.Nearest(next);
            // If the step would end in lantern light, the ghost is instead pushed straight away
            // from the nearest lantern at 1.3 × Speed, which is 7.15 units per second. When it
            // sits almost on the lantern, it backs off opposite its move direction.
            if (lit != null && CandleHooks.InLight(next))
            {
                // y is zeroed so the push is horizontal only.
                Vector3 away = next - lit.Value; away.y = 0;
                next = _pos + (away.sqrMagnitude > 0.01f ? away.normalized : -dir.normalized)
                     * Speed * 1.3f * dt;
            }

            // Ride whatever is below: terrain or floor colliders.
            float groundY = TerrainY(next);
            // When TerrainY is NaN, the whole step is dropped, so the ghost stays where it was.
            if (!float.IsNaN(groundY))
                _pos = new Vector3(next.x,
                    Mathf.Lerp(_pos.y, groundY + _height, 1f - Mathf.Exp(-dt * 8f)), next.z);

            // Move updates are sent at most every 0.066 s, about 15 per second.
            if (Time.time >= _nextSend)
            {
                _nextSend = Time.time + 0.066f;
                Plugin.SendMove(local, _pos, _yaw);
            }

            // The cooldown starts locally as soon as the key is accepted.
            if (Input.GetKeyDown(Plugin.WailKey) && Time.time >= _wailReady)
            { _wailReady = Time.time + WailCooldown; Plugin.SendAct(local, Plugin.ActWail); }
            // The scene scan for doors and lanterns runs only every 0.3 s.
            if (Time.time >= _nextHintScan)
            { _nextHintScan = Time.time + 0.3f; _hauntHint = HauntTarget(); }
            // The haunt key works only while the last scan found a target in reach.
            if (_hauntHint != null && Input.GetKeyDown(Plugin.HauntKey) && Time.time >= _hauntReady)
            { _hauntReady = Time.time + HauntCooldown; Plugin.SendAct(local, Plugin.ActHaunt); }
        }

        /// <summary>What a haunting would act on (the nearest free door, else
        /// the nearest lit lantern, within reach), or null. It is shown on
        /// screen so the key isn't a mystery.</summary>
        private string HauntTarget()
        {
            // The nearest door that is neither locked nor moving wins if it is within
            // Plugin.HauntReach, before any lantern is considered.
            var door = FindObjectsOfType<Door>()
                .Where(d => d != null && !d.IsLocked && !d.IsMoving)
                .OrderBy(d => Vector3.Distance(d.transform.position, _pos))
                .FirstOrDefault();
            if (door != null && Vector3.Distance(door.transform.position, _pos) <= Plugin.HauntReach)
                return Translations.Text("faire grincer la porte", "creak the door");

            // Otherwise the nearest active lantern within the same reach is used.
            var lantern = FindObjectsOfType<Lantern>()
                .Where(l => l != null && l.active)
                .OrderBy(l => Vector3.Distance(l.transform.position, _pos))
                .FirstOrDefault();
            if (lantern != null && Vector3.Distance(lantern.transform.position, _pos) <= Plugin.HauntReach)
                return Translations.Text("souffler la lanterne", "blow out the lantern");
            return null;
        }

        // ---------------------------------------------------------------- camera

        private void PlaceCamera(Camera cam)
        {
            // The camera sits 3.2 units behind a point 0.7 above the ghost, along the look
            // direction. A positive pitch looks down and therefore raises the camera.
            var rot = Quaternion.Euler(_pitch, _yaw, 0);
            var head = _pos + Vector3.up * 0.7f;
            var at = head - rot * Vector3.forward * 3.2f;
            float floor = TerrainY(at);
            // Keeps the camera at least 0.3 above the ground beneath its own position; this is
            // skipped outside terrain coverage.
            if (!float.IsNaN(floor) && at.y < floor + 0.3f) at.y = floor + 0.3f;
            cam.transform.position = at;
            cam.transform.rotation = rot;
            // The ears sit at the ghost's head and turn with yaw only, so sounds are heard from
            // the ghost rather than from the camera.
            if (_ears != null)
            {
                _ears.transform.position = head;
                _ears.transform.rotation = Quaternion.Euler(0, _yaw, 0);
            }
        }

        // ---------------------------------------------------------------- display

        private sealed class Ghost
        {
            public GameObject Go;
            public Transform Body;
            public Material Material;
            public Light Light;
            /// <summary>
            /// Shown is the smoothed world position, Alpha the 0..1 fade in or out, and Revealed
            /// the eased 0..1 exposure to lantern light.
            /// </summary>
            public Vector3 Shown;
            public float Yaw, Alpha, Revealed;
        }

        private void Show(RevenantState s, PlayerController local)
        {
            // Dead or absent local players see other ghosts at 0.55 base opacity, while the living
            // see them at only 0.13.
            bool spectator = local == null || local.IsDead;
            var wanted = new HashSet<int>();
            // When the mode is off or the ghost mesh failed to load, nothing is wanted, and every
            // existing ghost falls through to the fade-out loop.
            if (s != null && Prepare())
            {
                for (int i = 0; i < RevenantState.MaxPlayers; i++)
                {
                    if (!s.Active(i)) continue;
                    wanted.Add(i);
                    // Builds the visuals on first sight or after the object was destroyed. The
                    // pilot's own ghost starts at its local position.
                    if (!_ghosts.TryGetValue(i, out var g) || g.Go == null)
                        _ghosts[i] = g = Build(i == (local != null ? local.Index : -1) && _piloting ? _pos : s.Pos(i));
                    bool self = _piloting && local != null && i == local.Index;
                    Vector3 target = self ? _pos : s.Pos(i);
                    // The pilot's ghost snaps to its local position. Other ghosts ease toward
                    // their networked position, closing about 15 % of the gap per frame at 60 fps.
                    g.Shown = self ? target : Vector3.Lerp(g.Shown, target, 1f - Mathf.Exp(-Time.deltaTime * 10f));
                    g.Yaw = Mathf.LerpAngle(g.Yaw, self ? _yaw : s.Yaw(i), 1f - Mathf.Exp(-Time.deltaTime * 8f));
                    // Fades in at 1.2 per second, so it is fully visible after about 0.83 s.
                    g.Alpha = Mathf.MoveTowards(g.Alpha, 1f, Time.deltaTime * 1.2f);
                    // The pilot sees its own ghost at 0.5 base opacity.
                    Animate(g, self ? 0.5f : spectator ? 0.55f : 0.13f);
                }
            }
            // Revoked, or no longer ours to show.
            foreach (int i in _ghosts.Keys.ToList())
            {
                if (wanted.Contains(i)) continue;
                var g = _ghosts[i];
                // Fades out at 1.5 per second, about 0.67 s from fully visible. The object is
                // destroyed and the entry dropped once alpha reaches 0.
                g.Alpha = Mathf.MoveTowards(g.Alpha, 0f, Time.deltaTime * 1.5f);
                if (g.Go != null && g.Alpha > 0f)
                { Animate(g, spectator ? 0.55f : 0.13f); continue; }
                if (g.Go != null) Destroy(g.Go);
                _ghosts.Remove(i);
            }
        }

        /// <summary>Bob, breathe, and the candle test. A ghost is see-through
        /// until lit; in the light it shows, tinted and glowing.</summary>
        private void Animate(Ghost g, float baseAlpha)
        {
            float t = Time.time;
            // Vertical bob of up to ±0.12. The hash term shifts the phase for each ghost so the
            // ghosts don't bob in step.
            g.Go.transform.position = g.Shown + Vector3.up * (Mathf.Sin(t * 1.3f + g.GetHashCode() % 7) * 0.12f);
            g.Go.transform.rotation = Quaternion.Euler(0, g.Yaw, 0);
            g.Body.localScale = new Vector3(Scale * (1f + Mathf.Sin(t * 2.1f) * 0.03f),
                                            Scale * (1f + Mathf.Sin(t * 1.7f) * 0.04f), Scale);

            // Revealed moves toward 1 in lantern light and toward 0 outside it at 2 per second, so
            // a full reveal takes half a second.
            bool lit = CandleHooks.InLight(g.Shown);
            g.Revealed = Mathf.MoveTowards(g.Revealed, lit ? 1f : 0f, Time.deltaTime * 2f);
            // Flicker.
            float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(t * 3f, g.Shown.x);
            var cold = new Color(0.75f, 1f, 0.9f);
            var warm = new Color(0.85f, 0.6f, 1f);
            var c = Color.Lerp(cold, warm, g.Revealed);
            // Opacity blends from baseAlpha to 0.85 as the ghost is revealed, then is scaled by
            // fade and flicker. For example, a living viewer sees an unrevealed, fully faded-in
            // ghost at flicker 1 with an opacity of 0.13.
            c.a = Mathf.Lerp(baseAlpha, 0.85f, g.Revealed) * g.Alpha * flicker;
            g.Material.SetColor("_BaseColor", c);
            // The glow goes from a dim green, scaled by baseAlpha × 1.4, to a bright purple × 1.8
            // as the ghost is revealed.
            g.Material.SetColor("_EmissionColor",
                Color.Lerp(new Color(0.35f, 0.75f, 0.6f) * (baseAlpha * 1.4f),
                           new Color(0.7f, 0.3f, 1f) * 1.8f, g.Revealed) * (g.Alpha * flicker));
            // The point light turns on once the ghost is more than 5 % revealed, reaching
            // intensity 2 when fully revealed and faded in.
            g.Light.enabled = g.Revealed > 0.05f;
            g.Light.intensity = 2f * g.Revealed * g.Alpha;
        }

        private Ghost Build(Vector3 at)
        {
            // Starts fully transparent so that Show fades it in.
            var g = new Ghost { Shown = at, Alpha = 0f };
            g.Go = new GameObject("Revenant");
            g.Body = new GameObject("Body").transform;
            g.Body.SetParent(g.Go.transform, false);
            g.Body.localScale = Vector3.one * Scale;
            g.Body.gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var r = g.Body.gameObject.AddComponent<MeshRenderer>();
            // Each ghost gets its own copy of the template because Animate sets per-ghost colours
            // on it.
            g.Material = new Material(_template);
            r.sharedMaterial = g.Material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var glow = new GameObject("Glow");
            glow.transform.SetParent(g.Go.transform, false);
            g.Light = glow.AddComponent<Light>();
            g.Light.type = LightType.Point;
            g.Light.range = 5f;
            g.Light.color = new Color(0.75f, 0.4f, 1f);
            // The light stays off until Animate finds the ghost lit.
            g.Light.enabled = false;
            return g;
        }

        /// <summary>Transparent emissive ghost, built by hand as a
        /// transparent URP/Lit material.</summary>
        private bool Prepare()
        {
            // Setup runs once. A missing mesh returns false without caching anything, so the load
            // is tried again on later frames.
            if (_template != null) return true;
            _mesh = Models.Mesh("halloween_spectre");
            if (_mesh == null) return false;
            _template = new Material(Models.Material("halloween_spectre", 0.1f));
            _template.name = "revenant (ghost)";
            // Together these properties and keywords switch the URP/Lit copy to alpha-blended
            // transparency with no depth writes.
            _template.SetFloat("_Surface", 1f);
            _template.SetFloat("_Blend", 0f);
            _template.SetOverrideTag("RenderType", "Transparent");
            _template.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _template.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _template.SetInt("_ZWrite", 0);
            _template.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _template.DisableKeyword("_ALPHATEST_ON");
            // The transparent queue draws after opaque geometry, as transparent blending needs.
            _template.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            _template.EnableKeyword("_EMISSION");
            return true;
        }

        // ---------------------------------------------------------------- HUD

        private void OnGUI()
        {
            float w = Screen.width, ht = Screen.height;
            // Styles are created once and reused on later calls.
            if (_big == null)
            {
                _big = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(ht / 14f),
                  fontStyle = FontStyle.Bold };
                _small = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(ht / 40f),
                  fontStyle = FontStyle.Bold, richText = true };
                _hint = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(ht / 48f), richText = true };
            }
            // The chill overlay is drawn even when not piloting. Its alpha falls linearly from 0.4
            // to 0 over 1.6 s, so with 0.8 s left it is 0.2.
            float chill = _chillUntil - Time.time;
            if (chill > 0f)
            {
                GUI.color = new Color(0.7f, 0.95f, 0.9f, 0.4f * Mathf.Clamp01(chill / 1.6f));
                GUI.DrawTexture(new Rect(0, 0, w, ht), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            // Everything below is the pilot HUD, drawn only while piloting and while the mode
            // runs.
            if (!_piloting || !Plugin.Running(out var s)) return;

            // A faint green tint over the whole screen.
            GUI.color = new Color(0.3f, 0.6f, 0.5f, 0.12f);
            GUI.DrawTexture(new Rect(0, 0, w, ht), Texture2D.whiteTexture);

            float t = _titleUntil - Time.time;
            if (t > 0f)
            {
                // The title fades in over the first 0.4 s and out over the last 0.8 s of its 3.5
                // s. At t = 3.3, which is 0.2 s in, a = 1 × 0.5.
                float a = Mathf.Clamp01(t / 0.8f) * Mathf.Clamp01((3.5f - t) / 0.4f);
                Shadowed(new Rect(0, ht * 0.28f, w, ht * 0.12f),
                    Translations.Text("TU REVIENS D'ENTRE LES MORTS", "YOU RETURN FROM THE DEAD"),
                    _big, new Color(0.72f, 1f, 0.9f, a), a);
            }
            // Seconds left in the mode, rounded up, or 0 once Plugin.Now reaches s.Until.
            int left = Mathf.CeilToInt(Plugin.Now(s) < s.Until ? s.Until - Plugin.Now(s) : 0f);
            Shadowed(new Rect(0, ht * 0.04f, w, ht * 0.05f),
                Translations.Text("REVENANT · " + left + " s", "REVENANT · " + left + " s"), _small,
                new Color(0.72f, 1f, 0.9f), 1f);

            // Shows the key when the wail is ready, otherwise the remaining cooldown rounded up.
            string wailCaption = Time.time >= _wailReady
                ? "[" + Plugin.WailKey + "] " + Translations.Text("Hurler", "Wail")
                : Translations.Text("Hurler", "Wail") + " (" + Mathf.CeilToInt(_wailReady - Time.time) + " s)";
            string line = wailCaption + "   ·   "
                + Translations.Text("Frôle un vivant pour le glacer", "Brush past the living to chill them")
                + "   ·   [Espace] / [Ctrl] " + Translations.Text("monter / descendre", "up / down");
            Shadowed(new Rect(0, ht * 0.90f, w, ht * 0.04f), line, _hint, Color.white, 1f);

            if (_hauntHint != null)
            {
                // Same pattern as the wail: the key when ready, or the seconds left.
                string cap = Time.time >= _hauntReady
                    ? "[" + Plugin.HauntKey + "] " + _hauntHint
                    : _hauntHint + " (" + Mathf.CeilToInt(_hauntReady - Time.time) + " s)";
                Shadowed(new Rect(0, ht * 0.60f, w, ht * 0.05f), cap, _small, new Color(0.72f, 1f, 0.9f), 1f);
            }
        }

        /// <summary>
        /// Draws the text twice: first a black copy 2 px down and right at 80 % of alpha, then the
        /// coloured text. GUI.color is reset to white afterwards.
        /// </summary>
        private static void Shadowed(Rect r, string text, GUIStyle style, Color color, float alpha)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.8f * alpha);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, style);
            GUI.color = color;
            GUI.Label(r, text, style);
            GUI.color = Color.white;
        }
    }
}
