/*
 * Stages a pack of ghostly riders and the local player's reaction to it, as one Unity component
 * whose only live instance is kept in a static field by Install. Each frame Update reads phase,
 * warning time, path head, yaw and seed from Plugin. It rebuilds the pack when the seed changes
 * and records a time-stamped trail of the smoothed head. Riders are then placed either in the
 * warning formation or along that trail through Sample. Update also runs sound, nearness, light
 * flicker and fade. OnGUI draws vignette, warning, thermometer and hit flash from the _near,
 * _hunted and _hitUntil values that Feel and OnHit leave behind.
 */
using System.Collections.Generic;
using LycansMod.BatsMod;
using LycansMods.Shared;
using UnityEngine;
namespace LycansMod.WildHuntMod
{
    /// <summary>
    ///     The wild hunt itself: a faintly-lit pack of ghostly riders following the hunt's path,
    ///     trailing ice and frost across the ground, while nearby lights flicker and dim and
    ///     the hunted player sees and hears it closing in.
    /// </summary>
    internal sealed class Hunt : MonoBehaviour
    {
        /// <summary>The huntsman plus the riders behind him.</summary>
        private const int Riders = 9;

        /// <summary>How long the pack's path is remembered, in seconds.</summary>
        private const float HistorySeconds = 3f;

        /// <summary>
        /// The single live instance; every static entry point returns early while it is null.
        /// </summary>
        private static Hunt _instance;

        /// <summary>
        /// Adds a fresh component to the host and makes it the instance; a component added by an
        /// earlier call stays on its host but is no longer reached by the static methods.
        /// </summary>
        public static void Install(GameObject host) => _instance = host.AddComponent<Hunt>();

        /// <summary>A hit by the hunt: others hear it where it lands, the victim gets
        ///     a flash on screen and the sound up close.</summary>
        public static void OnHit(PlayerController victim)
        {
            if (_instance == null || victim == null) return;
            // Either attack clip key, with equal odds.
            string clip = Random.value < 0.5f ? "HUNT_ATTACK1" : "HUNT_ATTACK2";
            // Other players' hits are heard at the victim's position raised one unit, and any
            // audio failure is swallowed; only the local victim falls through to the flash below.
            if (victim != PlayerController.Local)
            {
                // Everyone else hears it where it lands.
                try { AudioManager.PlayPosition(clip, victim.transform.position + Vector3.up, AudioManager.MixerTarget.SFX, 25f, 0.8f); } catch { }
                return;
            }
            // ShakeCamera and OnGUI both count down from this deadline, so the local flash and
            // extra shake last 1.2 seconds.
            _instance._hitUntil = Time.time + 1.2f;
            _instance.Sfx2D(clip, 1f, 1f);
        }

        /// <summary>Called from the camera-shake hook: the pack's nearness shakes the view,
        ///     and being hit shakes it harder for a moment.</summary>
        public static void ShakeCamera(Camera cam)
        {
            if (_instance == null || cam == null) return;
            // Nearness adds up to 0.09 and a fresh hit up to 0.25, the hit part falling linearly
            // over its last second. Example: _near 0.5 with 0.6 s left gives 0.045 + 0.15 = 0.195.
            // Each axis then moves by (noise − 0.5) × 0.39, roughly within ±0.2 units.
            float shake = _instance._near * 0.09f + Mathf.Clamp01(_instance._hitUntil - Time.time) * 0.25f;
            if (shake > 0.001f)
                cam.transform.position += new Vector3(Mathf.PerlinNoise(Time.time * 25f, 0f) - 0.5f,
                    Mathf.PerlinNoise(0f, Time.time * 25f) - 0.5f, 0f) * (2f * shake);
        }

        // ============ world ============

        private void Update()
        {
            // Phase and warning time are read once, so every step below sees the same values this
            // frame.
            int phase = Plugin.Phase;
            float warnT = Plugin.WarnTime;
            bool riding = phase == HuntState.Riding, leaving = phase == HuntState.Leaving || phase == HuntState.Ferry;
            // Ferry counts as leaving. During the warning the pack shows from 5 s on, the moment
            // Formation lets the first rider appear.
            bool visible = riding || leaving || warnT >= 5f;
            // Hidden, or no pack data from Plugin: tear everything down so the next appearance
            // starts fresh.
            if (!visible || !Plugin.Pack(out var head, out float yaw, out int seed))
            {
                if (_pack != null) { Destroy(_pack); _pack = null; }
                RestoreLights();
                _near = _hunted = 0f;
                _wasRiding = _wasLeaving = false;
                // Reset to -1 so the scream fires again for the first target of the next hunt.
                _lastTarget = -1;
                return;
            }
            // A new seed means new rider sizes and offsets, so the whole pack is rebuilt.
            if (_pack == null || seed != _seed) Build(seed);
            // Build leaves no pack when the rider mesh is missing, and then nothing else runs.
            if (_pack == null) return;

            // On the first riding frame the trail is seeded behind the head, so riders do not
            // bunch at one point.
            if (riding && !_wasRiding) StartRide(head, yaw);
            _wasRiding = riding;
            // Frame-rate-scaled smoothing of the synced head and yaw: at 60 fps each frame covers
            // about a sixth of the remaining gap.
            _head = Vector3.Lerp(_head, head, Mathf.Clamp01(Time.deltaTime * 10f));
            _yaw = Mathf.LerpAngle(_yaw, yaw, Mathf.Clamp01(Time.deltaTime * 10f));
            if (riding || leaving)
            {
                // The trail grows only while riding or leaving. Entries older than HistorySeconds
                // are dropped, but at least two are always kept for Sample to interpolate between.
                _times.Add(Time.time);
                _trail.Add(_head);
                while (_times.Count > 2 && _times[0] < Time.time - HistorySeconds)
                { _times.RemoveAt(0); _trail.RemoveAt(0); }
            }

            // A non-negative warning time means the formation is still showing. Otherwise Follow
            // gets the leave time while leaving and -1 while chasing.
            if (warnT >= 0f) Formation(warnT);
            else Follow(leaving ? Plugin.LeaveTime : -1f);
            // Fires once, on the first leaving frame. A switch from Leaving to Ferry does not fire
            // it again because _wasLeaving is still true; a hunt that goes straight to Ferry skips
            // it.
            if (leaving && !_wasLeaving && phase != HuntState.Ferry) Leave();
            _wasLeaving = leaving;

            Sounds(riding);
            Feel(riding);
            FlickerLights(riding || leaving);
            // Opacity for Look. In Ferry it stays 1 until LeaveTime 4.5 and reaches 0 at 5.5 (5.0
            // gives 0.5). While leaving it fades linearly over LeaveSeconds. Otherwise it is 1.
            Look(phase == HuntState.Ferry ? Mathf.Clamp01(1f - (Plugin.LeaveTime - 4.5f) / 1f)
                : leaving ? Mathf.Clamp01(1f - Plugin.LeaveTime / Plugin.LeaveSeconds) : 1f);
        }

        private void Build(int seed)
        {
            if (_pack != null) Destroy(_pack);
            _seed = seed;
            // All four lists are cleared together so rider i, offset i and the trail stay in step.
            _riders.Clear(); _offsets.Clear(); _times.Clear(); _trail.Clear();
            Mesh mesh = Models.Mesh("hunt_rider");
            if (mesh == null) return;
            // The ghost material is created once and shared by every rider across rebuilds, so
            // Look tints them all at once.
            if (_ghost == null) _ghost = GhostMaterial();

            _pack = new GameObject("WildHunt");
            // Seeded from the synced pack seed, so every client draws the same sizes and offsets.
            // RandomBetween must be called in the same order each time for those draws to match.
            System.Random rng = new System.Random(seed);
            float RandomBetween(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            // Riders is 9; index 0 is the huntsman, index 4 hosts the wind loop below.
            for (int i = 0; i < Riders; i++)
            {
                bool leader = i == 0;
                Transform rider = new GameObject(leader ? "Huntsman" : "Rider").transform;
                rider.SetParent(_pack.transform, false);

                Transform body = new GameObject("Body").transform;
                body.SetParent(rider, false);
                // The huntsman has a fixed scale and skips this draw; the draw order here is part
                // of what keeps clients in agreement.
                body.localScale = Vector3.one * (leader ? 3.2f : RandomBetween(2f, 2.6f));
                body.localRotation = Quaternion.Euler(62f, 0f, 0f);
                body.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = body.gameObject.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _ghost;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                Trail(rider, leader);
                Embers(rider, leader);
                _riders.Add(rider);
                // Lag in seconds behind the head. Rider 1 lags 0.14–0.19 s and rider 8 lags
                // 0.77–0.82 s. The huntsman also computes one and consumes its random draw, but
                // his offset keeps zero lag.
                float lag = 0.14f + (i - 1) * 0.09f + RandomBetween(0f, 0.05f);
                // The huntsman leads on the path; the others spread to the sides at
                // varying heights and trail behind him.
                _offsets.Add(leader ? new Vector3(0f, 1.6f, 0f)
                    : new Vector3(RandomBetween(-3.8f, 3.8f), RandomBetween(0.5f, 2.2f), lag));
            }
            // The glow light rides with the huntsman; Look overwrites this intensity every frame.
            GameObject glow = new GameObject("Glow");
                glow.transform.SetParent(_riders[0], false);
                _glow = glow.AddComponent<Light>();
                _glow.type = LightType.Point;
                _glow.color = Cold;
                _glow.range = 20f;
                _glow.intensity = 4f;

            _frost = GroundFrost(_pack.transform);
            _burst = BurstParticles(_pack.transform);
            // The gallop and horn sources sit on the huntsman and the wind on rider 4. The horn
            // source gets no clip and only plays one-shots. The heartbeat starts silent and is
            // made non-spatial so it is heard the same everywhere.
            _gallop = Loop(_riders[0].gameObject, "HUNT_GALLOP", 10f, 90f, 1f);
            _wind = Loop(_riders[4].gameObject, "HUNT_WIND", 12f, 120f, 0.75f);
            _horn = Loop(_riders[0].gameObject, null, 20f, 220f, 1f);
            _heart = Loop(_pack, "HUNT_HEART", 1f, 2f, 0f);
            _heart.spatialBlend = 0f;
            // The first horn call comes 10–16 s after a build and the first bells 3–6 s after;
            // Sounds reschedules both.
            _nextHorn = Time.time + Random.Range(10f, 16f);
            _nextBells = Time.time + Random.Range(3f, 6f);
        }

        private void StartRide(Vector3 head, float yaw)
        {
            // Seed a path behind the head so the pack arrives already in motion.
            _head = head;
            _yaw = yaw;
            _times.Clear(); _trail.Clear();
            // Unit vector pointing behind the head along the given yaw.
            Vector3 behind = Quaternion.Euler(0f, yaw, 0f) * Vector3.back;
            // Thirty points 0.1 s apart cover the full 3-second history. They are placed 18 units
            // back per second of age, so the oldest lies 54 units behind the head.
            for (int i = 30; i >= 1; i--)
            {
                _times.Add(Time.time - i * 0.1f);
                _trail.Add(head + behind * (i * 0.1f * 18f));
            }
        }

        /// <summary>During the warning the riders rise out of the rift one by one and form
        ///     up behind the start of the path.</summary>
        private void Formation(float warnT)
        {
            Vector3 start = Plugin.Start, gates = Plugin.End;
            Vector3 fwd = gates - start; fwd.y = 0f;
            // Flattened start-to-end direction; when the two points nearly coincide, world forward
            // stands in.
            fwd = fwd.sqrMagnitude > 0.1f ? fwd.normalized : Vector3.forward;
            // The horizontal axis perpendicular to the path, used for each rider's sideways
            // offset.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Vector3 origin = HuntCinematic.RiftPosition;
            for (int i = 0; i < _riders.Count; i++)
            {
                Vector3 off = _offsets[i];
                // The lag is turned into distance at 18 units per second, the same speed StartRide
                // uses. The formation therefore matches where riders will be on the path.
                Vector3 target = start + side * off.x - fwd * (off.z * 18f);
                // Height comes from Plugin.GroundY at the target plus the rider's height offset.
                Vector3 ground = new Vector3(target.x, Plugin.GroundY(target, target.y) + off.y, target.z);
                // Rider i appears at 5 + 0.35·i seconds and takes 1.4 s to arrive. Example: rider
                // 2 appears at 5.7 and is halfway (k 0.5) at 6.4; the last rider appears at 7.8.
                float show = 5f + i * 0.35f;
                float k = Mathf.Clamp01((warnT - show) / 1.4f);
                _riders[i].gameObject.SetActive(warnT >= show);
                // They rise out of the rift into an arc, then hang there, bobbing.
                Vector3 top = Vector3.Lerp(origin, ground, 0.5f) + Vector3.up * 6f - fwd * 6f;
                // Ease-out: k 0.5 gives e 0.75, so riders slow as they arrive.
                float e = 1f - (1f - k) * (1f - k);
                // Nested Lerps form a quadratic Bézier from the rift to the ground spot. Its
                // control point is lifted 6 units above the midpoint and pulled 6 back. Arrived
                // riders bob between 0.6 and 1.8 units higher.
                Vector3 pos = Vector3.Lerp(Vector3.Lerp(origin, top, e), Vector3.Lerp(top, ground, e), e)
                    + Vector3.up * (k >= 1f ? Mathf.Sin(Time.time * 2f + i) * 0.6f + 1.2f : 0f);
                // Between 8 and 10.5 seconds every rider pitches by −35°.
                float pitch = warnT > 8f && warnT < 10.5f ? -35f : 0f;
                // In flight a rider faces from last frame's position toward the new one, with the
                // vertical part halved; once arrived it faces along the path.
                Vector3 facing = k < 1f ? pos - _riders[i].position : fwd;
                facing.y *= 0.5f;
                _riders[i].rotation = Quaternion.LookRotation(facing.sqrMagnitude > 0.0001f ? facing.normalized : fwd)
                    * Quaternion.Euler(pitch, 0f, 0f);
                _riders[i].position = pos;
            }
        }

        private void Follow(float leaveT)
        {
            for (int i = 0; i < _riders.Count; i++)
            {
                Vector3 off = _offsets[i];
                // Each rider reads the trail at its own delay; the point 0.08 s later gives the
                // direction of travel. Flat or repeated samples fall back to the smoothed yaw.
                Vector3 pos = Sample(Time.time - off.z);
                Vector3 tangent = Sample(Time.time - off.z + 0.08f) - pos;
                tangent.y = 0f;
                if (tangent.sqrMagnitude < 0.0001f) tangent = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                tangent.Normalize();
                Vector3 left = Vector3.Cross(Vector3.up, tangent);

                float lean = i == 0 ? 0f : Mathf.Sin(Time.time * 1.3f + i * 2.1f) * 0.8f;
                float bob = Mathf.Sin(Time.time * 9f + i * 1.7f) * 0.25f;
                // Sideways offset plus a slow sway of ±0.8 (not for the huntsman) and a quick bob
                // of ±0.25, set 1.2 below the rider's height offset.
                Vector3 here = pos + left * (off.x + lean) + Vector3.up * (off.y - 1.2f + bob);
                float ground = Plugin.GroundY(here, here.y - off.y);
                // Keeps the rider at least 0.6 of its height offset above the ground found below
                // it.
                here.y = Mathf.Max(here.y, ground + off.y * 0.6f + bob);

                // Banking is twice the turn between the current facing and the new direction,
                // capped at ±25°.
                float bank = Mathf.Clamp(Vector3.SignedAngle(_riders[i].forward, tangent, Vector3.up) * 2f, -25f, 25f);
                Quaternion rot = Quaternion.LookRotation(tangent) * Quaternion.Euler(0f, 0f, -bank);

                // Ferry: each rider starts 0.8 s plus 0.25 s per index into the leave and takes
                // 2.2 s. Rider 0 moves from 0.8 to 3.0 s and rider 8 from 2.8 to 5.0 s. The motion
                // is smoothstep-eased along a Bézier through a point 10 above the midpoint to the
                // lantern. Scale shrinks as 1 − e², floored at 0.02.
                if (leaveT >= 0f && Plugin.Phase == HuntState.Ferry)
                {
                    // They break off their chase, head back to the lantern
                    // and dissolve into it, one by one.
                    float k = Mathf.Clamp01((leaveT - 0.8f - i * 0.25f) / 2.2f);
                    float e = k * k * (3f - 2f * k);
                    Vector3 fire = Ferry.LanternPosition;
                    Vector3 top = Vector3.Lerp(here, fire, 0.5f) + Vector3.up * 10f;
                    here = Vector3.Lerp(Vector3.Lerp(here, top, e), Vector3.Lerp(top, fire, e), e);
                    rot = Quaternion.LookRotation((fire - here).sqrMagnitude > 0.01f ? (fire - here).normalized : tangent);
                    _riders[i].localScale = Vector3.one * Mathf.Max(0.02f, 1f - e * e);
                }
                else if (leaveT >= 0f)
                {
                    // They climb away, weaving, and are gone.
                    float k = leaveT / Plugin.LeaveSeconds;
                    // Plain leaving: the climb grows with the square of time and the weave grows
                    // linearly. Example: at 2 s a rider is 18 units up, swaying up to 4 units
                    // sideways.
                    here += Vector3.up * (leaveT * leaveT * 4.5f) + left * Mathf.Sin(leaveT * 3f + i) * leaveT * 2f;
                    // The nose tilts upward, reaching its full 1.5 upward weight a third of the
                    // way through LeaveSeconds.
                    rot = Quaternion.LookRotation(tangent + Vector3.up * Mathf.Clamp01(k * 3f) * 1.5f);
                }

                _riders[i].gameObject.SetActive(true);
                _riders[i].position = here;
                _riders[i].rotation = rot;
                // Restores full scale during the chase after a Ferry shrink.
                if (leaveT < 0f) _riders[i].localScale = Vector3.one;

                // Frost is laid only while chasing and within 3.5 units of the ground. The chance
                // is deltaTime × 9 per rider per frame, about nine patches a second each. Position
                // is spread ±0.6 horizontally and lifted 0.05 above ground.
                if (_frost != null && leaveT < 0f && here.y - ground < 3.5f
                    && Random.value < Time.deltaTime * 9f)
                    _frost.Emit(new ParticleSystem.EmitParams
                    {
                        position = new Vector3(here.x, ground + 0.05f, here.z)
                            + Vector3.Scale(Random.insideUnitSphere, new Vector3(0.6f, 0f, 0.6f)),
                        applyShapeToPosition = false
                    }, 1);
            }
        }

        private Vector3 Sample(float time)
        {
            // No history yet: the smoothed head itself.
            if (_times.Count == 0) return _head;
            // Times before the oldest entry clamp to the oldest point.
            if (time <= _times[0]) return _trail[0];
            // Scans from the newest entry backward for the first segment starting at or before the
            // time. Example: times 10.0 and 10.1 with time 10.05 give the midpoint. Times past the
            // newest entry clamp to it, and a zero-length segment returns its later point.
            for (int i = _times.Count - 1; i > 0; i--)
                if (_times[i - 1] <= time)
                {
                    float span = _times[i] - _times[i - 1];
                    return Vector3.Lerp(_trail[i - 1], _trail[i],
                        span > 0f ? Mathf.Clamp01((time - _times[i - 1]) / span) : 1f);
                }
            return _trail[_times.Count - 1];
        }

        /// <summary>The horn and sweep as the hunt leaves, with a burst of ice from
        ///     the huntsman.</summary>
        private void Leave()
        {
            AudioClip horn = Clip("HUNT_HORN");
            // Pitch is set before both one-shots on the shared horn source, so the sweep plays at
            // 0.85 too.
            if (_horn != null && horn != null) { _horn.pitch = 0.85f; _horn.PlayOneShot(horn, 1f); }
            AudioClip sweep = Clip("HUNT_SWEEP");
            if (_horn != null && sweep != null) _horn.PlayOneShot(sweep, 1f);
            // 400 ice particles, emitted where the huntsman is at that moment.
            if (_burst != null) { _burst.transform.position = _riders[0].position; _burst.Emit(400); }
        }

        private void Sounds(bool riding)
        {
            // All three one-shots go through the shared horn source, each setting its pitch just
            // before playing. A missing clip skips its sound but keeps its schedule.
            AudioClip horn = Clip("HUNT_HORN"), scream = Clip("HUNT_SCREAM"), bells = Clip("HUNT_BELLS");
            if (riding && Time.time >= _nextBells && _horn != null && bells != null)
            {
                // Bells return every 16–26 s and horn calls every 14–24 s, only while riding.
                _nextBells = Time.time + Random.Range(16f, 26f);
                _horn.pitch = 1f;
                _horn.PlayOneShot(bells, 0.85f);
            }
            if (riding && Time.time >= _nextHorn && _horn != null && horn != null)
            {
                _nextHorn = Time.time + Random.Range(14f, 24f);
                _horn.pitch = Random.Range(0.85f, 1.05f);
                _horn.PlayOneShot(horn, 0.9f);
            }
            int target = Plugin.Target;
            // The scream plays whenever the target changes to a valid index, including the first
            // target after a reset.
            if (target >= 0 && target != _lastTarget && _horn != null && scream != null)
            {
                _horn.pitch = Random.Range(0.9f, 1.15f);
                _horn.PlayOneShot(scream, 1f);
            }
            _lastTarget = target;

            // When riding stops, the gallop fades from 1 over one second and the wind from 0.75
            // over 1.5 s. The heartbeat follows the hunted level, up to 0.9.
            if (_gallop != null) _gallop.volume = riding ? 1f : Mathf.MoveTowards(_gallop.volume, 0f, Time.deltaTime);
            if (_wind != null) _wind.volume = riding ? 0.75f : Mathf.MoveTowards(_wind.volume, 0f, Time.deltaTime * 0.5f);
            if (_heart != null) _heart.volume = _hunted * 0.9f;
        }

        private void Feel(bool riding)
        {
            PlayerController local = PlayerController.Local;
            float near = 0f, hunted = 0f;
            // A dead or missing local player feels nothing, so both levels ease back to zero.
            if (local != null && !local.IsDead)
            {
                if (riding || Plugin.Phase == HuntState.Leaving)
                {
                    if (Plugin.Phase != HuntState.Ferry)
                    {
                        float dist = Vector3.Distance(local.transform.position, _head);
                        // Linear falloff from the smoothed head: 1 at the head, 0 from 28 units;
                        // 14 units gives 0.5.
                        near = Mathf.Clamp01(1f - dist / 28f);
                        hunted = Plugin.Target == local.Index ? 1f : 0f;
                    }
                }
            }
            // Nearness moves at 2 per second. Being hunted builds at 3 per second but fades at
            // 0.8, lingering 1.25 s.
            _near = Mathf.MoveTowards(_near, near, Time.deltaTime * 2f);
            _hunted = Mathf.MoveTowards(_hunted, hunted, Time.deltaTime * (hunted > _hunted ? 3f : 0.8f));
        }

        private void FlickerLights(bool active)
        {
            if (!active) { RestoreLights(); return; }
            // The scene's light list is refreshed at most every 5 s. Lights added in between wait
            // for the next refresh, and destroyed ones show up as null and are skipped.
            if (_lights == null || Time.time - _lightsAt > 5f)
            {
                _lights = Object.FindObjectsOfType<Light>();
                _lightsAt = Time.time;
            }
            foreach (Light light in _lights)
            {
                // Directional lights and the pack's own glow are never dimmed.
                if (light == null || light.type == LightType.Directional
                    || light.transform.IsChildOf(_pack.transform)) continue;
                if (Vector3.Distance(light.transform.position, _head) < 22f)
                {
                    // Remember the true setting whenever something else has legitimately
                    // changed it - the mod is additive.
                    if (!_dimmed.ContainsKey(light)) _dimmed[light] = light.intensity;
                    else if (_setTo.TryGetValue(light, out float last) && Mathf.Abs(light.intensity - last) > 0.001f)
                        _dimmed[light] = light.intensity;
                    // Each light gets its own noise lane from its instance ID. Above 0.7 it shows
                    // 60% of base, otherwise 8%: a base of 2 flickers between 1.2 and 0.16.
                    float flick = Mathf.PerlinNoise(Time.time * 14f, light.GetInstanceID() * 0.01f);
                    float dim = _dimmed[light] * (flick > 0.7f ? 0.6f : 0.08f);
                    light.intensity = dim;
                    _setTo[light] = dim;
                }
                else if (_dimmed.ContainsKey(light)) Restore(light);
            }
        }

        private void Restore(Light l)
        {
            // Writes the base back only if the light still holds the dimmed value, so outside
            // changes win. Both records are dropped either way.
            if (l != null && _setTo.TryGetValue(l, out float set) && Mathf.Abs(l.intensity - set) < 0.001f)
                l.intensity = _dimmed[l];
            _dimmed.Remove(l);
            _setTo.Remove(l);
        }
        /// <summary>
        /// Iterates over a copy because Restore removes keys from _dimmed.
        /// </summary>
        private void RestoreLights() { foreach (Light l in new List<Light>(_dimmed.Keys)) Restore(l); }

        private static readonly Color Cold = new Color(0.6f, 0.85f, 1f);

        private void Look(float alpha)
        {
            // A slow flicker between 0.75 and 1.0 drives the opacity, emission and glow-light
            // strength together. Scaling all three by alpha fades the riders and their light at
            // once.
            float glow = 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 4f, 0f);
            _ghost.SetColor("_BaseColor", new Color(0.75f, 0.9f, 1f, 0.6f * glow * alpha));
            _ghost.SetColor("_EmissionColor", Cold * (1.4f * glow * alpha));
            if (_glow != null) _glow.intensity = (3.5f + 1.5f * glow) * alpha;
        }

        // ============ particles ============

        private readonly List<Transform> _riders = new List<Transform>();
        private readonly List<Vector3> _offsets = new List<Vector3>();
        private readonly List<float> _times = new List<float>();
        private readonly List<Vector3> _trail = new List<Vector3>();
        private int _lastTarget = -1;
        private readonly Dictionary<Light, float> _dimmed = new Dictionary<Light, float>();
        private readonly Dictionary<Light, float> _setTo = new Dictionary<Light, float>();

        private static ParticleSystem NewSystem(Transform parent, string name, out ParticleSystem.MainModule main)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, so callers configure it while stopped before calling
            // Play. The world simulation space leaves particles behind as riders move.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 2000;
            // Every system gets its own material with the shared soft dot, drawn in render queue
            // 3100.
            ps.GetComponent<ParticleSystemRenderer>().material = new Material(Shader.Find("Sprites/Default"))
            { mainTexture = SoftDot(), renderQueue = 3100 };
            return ps;
        }

        private static void Fade(ParticleSystem ps, float peakAt)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // With peakAt > 0, alpha rises from 0 to 0.8 at peakAt and falls to 0 at death. With
            // peakAt 0 it starts at 0.8. The result multiplies each particle's start colour.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(peakAt > 0f ? 0f : 0.8f, 0f), new GradientAlphaKey(0.8f, Mathf.Max(0.01f, peakAt)), new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }

        /// <summary>Ice streaming off the riders: pale blue motes that linger and grow.</summary>
        private static void Trail(Transform parent, bool leader)
        {
            ParticleSystem ps = NewSystem(parent, "Trail", out var main);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startSpeed = 0.3f;
            main.startSize = new ParticleSystem.MinMaxCurve(leader ? 1f : 0.6f, leader ? 2f : 1.3f);
            main.startColor = new Color(0.7f, 0.85f, 1f, 0.3f);
            var em = ps.emission;
            em.rateOverTime = leader ? 55f : 35f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.6f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Motes grow from 0.6 to 1.6 times their start size over their life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));
            Fade(ps, 0f);
            ps.Play();
        }

        /// <summary>Small bright sparks drifting up from the riders themselves.</summary>
        private static void Embers(Transform parent, bool leader)
        {
            ParticleSystem ps = NewSystem(parent, "Embers", out var main);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
            main.startColor = new Color(0.8f, 0.95f, 1f, 1f);
            // Negative gravity makes sparks drift upward, and noise makes them wander.
            main.gravityModifier = -0.15f;
            var em = ps.emission;
            em.rateOverTime = leader ? 40f : 18f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.8f;
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.8f;
            noise.frequency = 1.5f;
            Fade(ps, 0.1f);
            ps.Play();
        }

        /// <summary>Frost spreading on the ground where the riders pass - emitted in
        ///     Follow, stays for seconds and fades.</summary>
        private static ParticleSystem GroundFrost(Transform parent)
        {
            ParticleSystem ps = NewSystem(parent, "Frost", out var main);
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(0.75f, 0.9f, 1f, 0.35f);
            var em = ps.emission;
            // Zero rate: particles come only from the explicit Emit calls in Follow. Horizontal
            // billboards lie flat on the ground, turned to random angles.
            em.rateOverTime = 0f;
            Fade(ps, 0.05f);
            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            ps.Play();
            return ps;
        }

        /// <summary>Ice released when the hunt leaves.</summary>
        private static ParticleSystem BurstParticles(Transform parent)
        {
            ParticleSystem ps = NewSystem(parent, "Burst", out var main);
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 14f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
            main.startColor = new Color(0.8f, 0.95f, 1f, 1f);
            main.gravityModifier = -0.3f;
            var em = ps.emission;
            // Zero rate: Leave emits all 400 at once over a 4-unit sphere.
            em.rateOverTime = 0f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 4f;
            Fade(ps, 0.05f);
            ps.Play();
            return ps;
        }

        // ============ render ============

        private static Material GhostMaterial()
        {
            // Works on a copy, so changes here and in Look leave the material from Models
            // untouched.
            Material mat = new Material(Models.Material("hunt_rider", 0.1f));
            mat.name = "hunt_rider (ghost)";
            // These properties, keywords and the render queue switch the shader to alpha-blended
            // transparency without depth writes.
            mat.SetFloat("_Surface", 1f);          // a faint, cold translucency
            mat.SetFloat("_Blend", 0f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            mat.EnableKeyword("_EMISSION");        // let the ghosts glow
            return mat;
        }

        // ============ HUD ============

        private float _near, _hunted, _yaw;
        private Vector3 _head;
        private GameObject _pack;
        private AudioSource _gallop, _wind, _horn, _heart;
        private Material _ghost;
        private ParticleSystem _frost, _burst;
        private Light _glow;
        private int _seed;
        private bool _wasRiding, _wasLeaving;
        private float _hitUntil;
        private float _nextHorn, _nextBells;
        private Light[] _lights;
        private float _lightsAt;
        /// <summary>
        /// NaN means the thermometer is hidden; the next showing snaps straight to the current
        /// temperature.
        /// </summary>
        private float _shownTemp = float.NaN;
        private GUIStyle _warnStyle, _thermoStyle;
        /// <summary>
        /// Textures built once and cached for every instance.
        /// </summary>
        private static Texture2D _dot, _vignette;
        /// <summary>A soft radial dot used as the particles' texture.</summary>
        private static Texture2D SoftDot()
        {
            if (_dot != null) return _dot;
            const int size = 32;
            _dot = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Pixel centre mapped to −1..1, so r is 0 at the centre and 1 at the middle of
                    // each edge.
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f) / size * 2f - Vector2.one;
                    float a = p.magnitude;
                    // Alpha (1 − r)², zero at and beyond r 1: r 0.5 gives 0.25 and the corners
                    // stay clear.
                    _dot.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(1f - a) * Mathf.Clamp01(1f - a)));
                }
            _dot.Apply();
            return _dot;
        }

        private void OnGUI()
        {
            float w = Screen.width, h = Screen.height;
            // The vignette follows the larger of 85% of nearness and a hunted pulse between 0.2
            // and 0.7. Being hunted shifts its tint bluer.
            float near = Mathf.Max(_near * 0.85f, _hunted * (0.45f + 0.25f * Mathf.Sin(Time.time * 7.5f)));
            if (near > 0.01f)
            {
                GUI.color = Color.Lerp(new Color(0.75f, 0.9f, 1f, near), new Color(0.55f, 0.75f, 1f, near), _hunted);
                GUI.DrawTexture(new Rect(0f, 0f, w, h), Vignette());
            }
            if (_hunted > 0.5f)
            {
                // The style is created on first use, with the font scaled to screen height.
                _warnStyle ??= new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(h / 28f), fontStyle = FontStyle.Bold, richText = true };
                // French and English text handed to Translations.Text.
                string warn = Translations.Text("La Chasse sauvage te traque !  Abrite-toi !",
                    "The Wild Hunt is after you!  Take shelter!");
                Rect area = new Rect(0f, h * 0.2f, w, h * 0.06f);
                GUI.color = new Color(0f, 0f, 0f, 0.8f * _hunted);
                // A dark copy offset 3 pixels lies under the pulsing text as a shadow.
                GUI.Label(new Rect(area.x + 3f, area.y + 3f, area.width, area.height), warn, _warnStyle);
                GUI.color = Color.Lerp(new Color(0.65f, 0.88f, 1f, _hunted), new Color(1f, 1f, 1f, _hunted),
                    0.5f + 0.5f * Mathf.Sin(Time.time * 7.5f));
                GUI.Label(area, warn, _warnStyle);
            }

            // The chill: a thermometer at the top right - during the hunt and, afterwards,
            // for as long as it stays cold.
            int phase = Plugin.Phase;
            bool active = phase == HuntState.Warning || phase == HuntState.Riding;
            float cold = WeatherHooks.Temperature;
            if (active || !float.IsNaN(_shownTemp))
            {
                // Goal: the weather temperature when one exists, else Plugin.Cold during the hunt,
                // else 12 °C.
                float target = !float.IsNaN(cold) ? cold : active ? Plugin.Cold : 12f;
                // The first showing snaps; later frames ease with a 0.8 s time constant, closing
                // about 63% of the gap each 0.8 s.
                _shownTemp = float.IsNaN(_shownTemp)
                    ? (float.IsNaN(cold) ? 12f : cold)
                    : Mathf.Lerp(_shownTemp, target, 1f - Mathf.Exp(-Time.deltaTime / 0.8f));
                // After the hunt the reading stays only while the weather reads 4 °C or colder;
                // otherwise it is hidden again.
                if (active || (!float.IsNaN(cold) && cold <= 4f))
                {
                    _thermoStyle ??= new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.MiddleRight, fontSize = Mathf.RoundToInt(h / 26f), fontStyle = FontStyle.Bold };
                    string deg = Mathf.RoundToInt(_shownTemp) + " °C";
                    Rect tr = new Rect(w * 0.6f, h * 0.03f, w * 0.38f, h * 0.06f);
                    GUI.color = new Color(0f, 0f, 0f, 0.75f);
                    GUI.Label(new Rect(tr.x + 2f, tr.y + 2f, tr.width, tr.height), deg, _thermoStyle);
                    // White at 0 °C and above, fully blue by −10 °C.
                    GUI.color = Color.Lerp(Color.white, new Color(0.55f, 0.85f, 1f), Mathf.Clamp01(-_shownTemp / 10f));
                    GUI.Label(tr, deg, _thermoStyle);
                }
                else _shownTemp = float.NaN;
            }
            float hit = _hitUntil - Time.time;
            if (hit > 0f)
            {
                // Being hit: a cold flash that shakes for a moment.
                float k = Mathf.Clamp01(hit / 1.2f);
                GUI.color = new Color(0.75f, 0.9f, 1f, 0.55f * k);
                float blur = 18f * k;
                GUI.DrawTexture(new Rect(UnityEngine.Random.Range(-blur, blur), UnityEngine.Random.Range(-blur, blur), w, h),
                    Texture2D.whiteTexture);
            }
            // Leaves GUI.color white for any drawing that follows.
            GUI.color = Color.white;
        }

        /// <summary>A translucent, noisy screen border, clear in the middle and
        ///     thickening toward the screen's edges.</summary>
        private static Texture2D Vignette()
        {
            if (_vignette != null) return _vignette;
            const int size = 256;
            _vignette = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // A fixed seed gives the same grain every time the texture is built.
            System.Random noise = new System.Random(7);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f;
                    // Blends square and round distance: 0 at the centre, 1 at the middle of an
                    // edge, about 1.17 in a corner.
                    float d = Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) * 0.6f + new Vector2(u, v).magnitude * 0.4f;
                    float n = Mathf.PerlinNoise(x * 0.09f, y * 0.09f) * 0.6f + (float)noise.NextDouble() * 0.15f;
                    // Clear until distance nears 0.62, shifted by noise. Example: at an edge
                    // midpoint with noise 0.3, 0.95 + 0.105 − 0.15 ≈ 0.9, squared to about 0.82.
                    float a = Mathf.Clamp01((d - 0.62f) / 0.4f + n * 0.35f - 0.15f);
                    _vignette.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            _vignette.Apply();
            return _vignette;
        }

        // ============ sound ============

        private static AudioSource Loop(GameObject host, string key, float min, float max, float volume)
        {
            // A 3D source with linear fall-off between min and max distance, routed to the SFX
            // mixer group when AudioManager exists.
            AudioSource src = host.AddComponent<AudioSource>();
            src.spatialBlend = 1f;                 // in the world
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = min;
            src.maxDistance = max;
            src.volume = volume;
            src.dopplerLevel = 0.6f;
            src.outputAudioMixerGroup = AudioManager.Instance != null
                ? AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.SFX) : null;
            AudioClip clip = key != null ? Clip(key) : null;
            // With no key or no clip found, the source is still returned, silent; the horn source
            // relies on this for its one-shots.
            if (clip != null) { src.clip = clip; src.loop = true; src.Play(); }
            return src;
        }

        private void Sfx2D(string key, float volume, float pitch)
        {
            AudioClip clip = Clip(key);
            if (clip == null) return;
            GameObject go = new GameObject("HuntSfx");
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip; src.volume = volume; src.pitch = pitch;
            src.spatialBlend = 0f;
            src.outputAudioMixerGroup = AudioManager.Instance != null
                ? AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.SFX) : null;
            src.Play();
            // The temporary object is destroyed once the clip has played, allowing for pitch, plus
            // 0.2 s.
            Destroy(go, clip.length / pitch + 0.2f);
        }

        private static AudioClip Clip(string key)
        {
            // Returns null when there is no manager, no bank or no entry for the key; every caller
            // checks for null.
            AudioManager.AudioBank bank = AudioManager.Instance != null ? AudioManager.Instance.soundBank : null;
            return bank != null && bank.dictionary != null && bank.dictionary.TryGetValue(key, out AudioClip c) ? c : null;
        }
    }
}
