/*
 * Stages a ferryman scene at a pier: a boat, a keeper, a lantern, a light beam, particles and
 * looping sounds, all built under one root object. The scene is driven each frame from Plugin's
 * pier pose and its scene clock. Each frame, Update reads the pier pose from Plugin.FerryOn and
 * builds, rebuilds or tears down the scene. While idle, the boat bobs and a beam marks it, and a
 * local player in reach can hold a key to request the sacrifice. Once Plugin.FerryTime turns
 * non-negative, Begin starts a timed cutscene. In it, Play places the boat, keeper and a frozen
 * copy of the victim's body, and a camera hook overrides the local camera. OnGUI draws the prompt,
 * hold bar, letterbox, flash and closing title. The static instance set by Install is shared by
 * the camera hook and LanternPosition.
 */
using System.Collections.Generic;
using LycansMod.BatsMod;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.WildHuntMod
{
    /// <summary>
    /// Le passeur. Un ponton, une barque, une lanterne, et un vieil homme qui attend.
    /// Maintiens la touche pour monter : tu paies le passage de ta vie et la Chasse s'en va.
    ///
    /// Sans modèle chargé, la barque et le passeur sont construits en code.
    /// </summary>
    internal sealed class Ferry : MonoBehaviour
    {
        /// <summary>
        /// Set by Install; read by the static camera hook and LanternPosition, which both treat
        /// null as "no ferry".
        /// </summary>
        private static Ferry _instance;

        // la scène est calée sur Plugin.FerryTime, en secondes.
        private const float HoldSeconds = 2.5f;
        /// <summary>
        /// Scene timeline in seconds of Plugin.FerryTime. The keeper walks from 1.8 to 3.6 and the
        /// passenger from 3.2 to 5.4. The boat sails from 6 to 12.5, sinks from 11.5 to 15.3, and
        /// the title appears at 15.3.
        /// </summary>
        private const float KeeperBoards = 1.8f;     // secondes avant que le passeur monte
        private const float PlayerBoards = 3.2f;
        private const float Departs = 6f;            // la barque quitte le ponton
        /// <summary>
        /// Also passed as the mist's maximum particle size, and used as a camera height in the
        /// second and last shots.
        /// </summary>
        private const float BoatOffset = 2.6f;       // distance entre le ponton et la barque
        /// <summary>
        /// At full travel the boat is 2.6 + 16 = 18.6 m past the pier end, the point the final
        /// camera shot aims at.
        /// </summary>
        private const float SailDistance = 16f;      // longueur parcourue avant de sombrer
        private const float Sinks = 11.5f;
        /// <summary>
        /// Metres below _waterY the boat reaches when sinking is complete.
        /// </summary>
        private const float SinkDepth = 2.4f;
        private const float Calm = 15.3f;

        /// <summary>
        /// Parent of everything Build creates, including the passenger double; destroying it
        /// removes the whole scene, and null means nothing is built.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// _poleRig is the keeper's body child, tilted for the sway without moving the keeper
        /// itself; _seat is the passenger's target on the boat; _beam is the light column shown
        /// only while idle.
        /// </summary>
        private Transform _boat, _keeper, _poleRig, _lantern, _seat, _beam;
        private Material _beamOuter, _beamCore;
        /// <summary>
        /// _floor is the hull bottom height in boat space, used for the stern spot; _nextSignal
        /// throttles the holding signal.
        /// </summary>
        private float _floor, _nextSignal;
        /// <summary>
        /// World position the passenger double starts walking from, the victim's spot when the
        /// scene began.
        /// </summary>
        private Vector3 _doubleStart;
        private Light _light;
        private ParticleSystem _mist, _ripples, _bubbles, _beacon;
        private AudioSource _whisper, _water;

        /// <summary>
        /// Pier end, its horizontal forward and yaw as of the last Build, plus the water height
        /// found under the boat.
        /// </summary>
        private Vector3 _pos, _fwd;
        private float _yaw, _waterY;
        /// <summary>
        /// _hold is seconds of key held. _requestedAt starts at -10 so the 3 s request cooldown
        /// never blocks the first request.
        /// </summary>
        private float _hold, _requestedAt = -10f;
        /// <summary>
        /// _announced limits the toast to once per appearance; _running is true between Begin and
        /// End.
        /// </summary>
        private bool _announced, _running;
        /// <summary>
        /// Scene time of the previous frame, for Cue edge detection; -1 lets a cue at time 0 fire
        /// on the first frame.
        /// </summary>
        private float _lastT = -1f;
        /// <summary>
        /// _flash is a full-screen tint alpha; _titleUntil is the Time.time at which the closing
        /// title is gone.
        /// </summary>
        private float _flash, _titleUntil;
        private string _victimName = "?";
        private PlayerController _victim;
        /// <summary>
        /// Stays null when the victim is unknown or has no skinned mesh; Passenger then does
        /// nothing.
        /// </summary>
        private GameObject _double;          // le corps reconstruit, assis dans la barque
        private GUIStyle _prompt, _title, _sub;

        /// <summary>Position de la lanterne de la barque, zéro sans passeur.</summary>
        public static Vector3 LanternPosition
            => _instance != null && _instance._lantern != null ? _instance._lantern.position : Vector3.zero;

        /// <summary>
        /// Routes every LocalCameraHandler.LateUpdate through CameraHook, so the ferry can take the
        /// camera while its scene runs.
        /// </summary>
        public static void Install(GameObject host)
        {
            _instance = host.AddComponent<Ferry>();
            On.LocalCameraHandler.LateUpdate += CameraHook;
        }

        /// <summary>
        /// Per frame, in order: visibility, rebuild, one-time announcement, start or stop of the
        /// cutscene, animation, key prompt, flash decay.
        /// </summary>
        private void Update()
        {
            // Reports whether the pier should exist and, if so, its position and yaw.
            bool appear = Plugin.FerryOn(out Vector3 pos, out float yaw);
            // A running cutscene keeps its scene even if FerryOn turns false; only an idle scene
            // is torn down here, which also re-arms the announcement.
            if (!appear && !_running)
            {
                if (_root != null) { Destroy(_root); _root = null; }
                _announced = false; _hold = 0f;
                return;
            }

            // Rebuilds only when the pose moved more than 0.1 m (squared distance 0.01) or turned
            // more than 0.5 degrees, so jitter does not rebuild every frame.
            if (appear && (_root == null || ((pos - _pos).sqrMagnitude > 0.01f
                           || Mathf.Abs(Mathf.DeltaAngle(yaw, _yaw)) > 0.5f)))
            {
                // On failure the pose is still recorded, so later frames compare against it.
                try { Build(pos, yaw); }
                catch (System.Exception e) { Log.Warning("[WildHunt] Passeur : construction impossible : " + e); _pos = pos; _yaw = yaw; }
            }

            if (!_announced && Plugin.Riding)
            {
                _announced = true;
                ModToast.Show(Translations.Text(
                    "Au bout d'un <b>ponton</b>, un <b><color=#8cffd9>passeur</color></b> attend dans sa barque… " +
                    "quelqu'un pourrait payer le prix du passage.",
                    "At the end of a <b>pier</b>, a <b><color=#8cffd9>ferryman</color></b> waits in his boat… " +
                    "someone could pay the price of passage."), 8f);
            }

            // A negative FerryTime means no cutscene; crossing to zero or above starts it, and
            // dropping back below zero ends it.
            float t = Plugin.FerryTime;
            if (t >= 0f && !_running) Begin();
            else if (t < 0f && _running) End();

            // _lastT is stored after Play so that Cue compares this frame's time against the
            // previous one.
            if (_running) { Play(t); _lastT = t; } else Idle();
            Prompt();
            // The flash fades at 1.5 per second, so the bell's 0.5 flash is gone after about a
            // third of a second.
            _flash = Mathf.MoveTowards(_flash, 0f, Time.deltaTime * 1.5f);
        }

        // le cadre est posé dans LateUpdate, après tous les Update : personne n'y touche derrière.
        private static void CameraHook(On.LocalCameraHandler.orig_LateUpdate orig, LocalCameraHandler self)
        {
            // While the scene runs, the original LateUpdate is skipped entirely and the ferry
            // frames the shot; otherwise the game's camera logic runs unchanged.
            if (_instance != null && _instance._running && self != null && self.LocalCamera != null)
                _instance.PlaceCamera(self.LocalCamera);
            else
                orig(self);
        }

        // ---------------------------------------------------------------- la forme

        private void Build(Vector3 pos, float yaw)
        {
            // A rebuild replaces the whole previous scene, including any passenger double it held.
            if (_root != null) Destroy(_root);
            _pos = pos; _yaw = yaw;
            _fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

            // The boat sits BoatOffset ahead of the pier end. The water height defaults to 0.7 m
            // under the pier, and a ray over all layers, ignoring triggers, searches 1 m above to
            // 1.2 m below that point for a surface.
            Vector3 barge = pos + _fwd * BoatOffset;
            _waterY = pos.y - 0.7f;
            if (Physics.Raycast(barge + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 2.2f,
                                ~0, QueryTriggerInteraction.Ignore))
                _waterY = hit.point.y;

            _root = new GameObject("Ferry");
            _boat = new GameObject("Boat").transform;
            _boat.SetParent(_root.transform, false);
            // Only the height comes from the water; x and z stay at the offset point.
            _boat.position = new Vector3(barge.x, _waterY, barge.z);
            _boat.rotation = Quaternion.Euler(0f, yaw, 0f);

            // Fresh materials are made on every build; wood and black respond to light, hollow and
            // glow do not.
            Material wood = Lit(new Color(0.16f, 0.12f, 0.09f), 0.15f);
            Material black = Lit(new Color(0.035f, 0.035f, 0.045f), 0.05f);
            Material hollow = Unlit(Color.black);
            Material glow = Unlit(Ghost * 1.4f);

            // Hull-bottom height for the generated hull; a loaded model raises it to -0.20. It
            // sets the seat height and, via _floor, the keeper's stern spot.
            float bottom = -0.37f;                       // le fond de la coque, seat monte dessus
            Mesh loaded = Models.Mesh("ferry_boat");
            if (loaded != null)
            {
                // le modèle peut arriver couché sur le flanc : l'axe le plus long est
                // détecté, pour qu'il soit toujours orienté dans le sens de la barque.
                Bounds b = loaded.bounds;
                // fore is true when the model is longest along x; it is then turned 90 degrees so
                // its length runs along the boat's z.
                bool fore = b.size.x > b.size.z;
                float span = fore ? b.size.x : b.size.z;
                // Scales the longest side to 4.4 m, the generated hull's length; Max avoids
                // division by zero. Example: a span of 2.2 gives a scale of 2.
                float scale = 4.4f / Mathf.Max(0.01f, span);

                GameObject hull = new GameObject("Hull");
                hull.transform.SetParent(_boat, false);
                hull.transform.localRotation = fore ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
                hull.transform.localScale = Vector3.one * scale;

                // le modèle est recentré sur X,Z : il finit centré sur le bateau, sa quille
                // 35 cm sous la ligne d'eau.
                Vector3 c = hull.transform.localRotation * new Vector3(b.center.x, 0f, b.center.z) * scale;
                // The rotated, scaled centre c is subtracted on x and z. For height, -min.y times
                // scale puts the model's lowest point at the boat origin, then 0.35 m lower.
                hull.transform.localPosition = new Vector3(-c.x, -b.min.y * scale - 0.35f, -c.z);
                hull.AddComponent<MeshFilter>().sharedMesh = loaded;
                hull.AddComponent<MeshRenderer>().sharedMaterial = Models.Material("ferry_boat", 0.2f);
                bottom = -0.20f;
            }
            else
            {
                // Fallback when no model loads: the generated hull and a bench across it.
                Part(_boat, "Hull", HullMesh(), wood, Vector3.zero, Vector3.one);
                Box(_boat, "Bench", wood, new Vector3(0f, 0.10f, 0.35f), new Vector3(1.05f, 0.06f, 0.32f));
            }
            // Post and arm near the bow carry the lantern placed just below the arm's end.
            Box(_boat, "Post", wood, new Vector3(0f, 0.75f, 1.95f), new Vector3(0.07f, 1.4f, 0.07f));
            Box(_boat, "Arm", wood, new Vector3(0f, 1.42f, 2.15f), new Vector3(0.05f, 0.05f, 0.45f));

            _lantern = new GameObject("Lantern").transform;
            _lantern.SetParent(_boat, false);
            _lantern.localPosition = new Vector3(0f, 1.2f, 2.35f);
            // The cage keeps its shape in the hierarchy but its renderer is hidden, leaving the
            // flame and two plates visible.
            Box(_lantern, "Cage", wood, Vector3.zero, new Vector3(0.22f, 0.30f, 0.22f)).GetComponent<Renderer>().enabled = false;
            Sphere(_lantern, "Flame", glow, Vector3.zero, new Vector3(0.16f, 0.22f, 0.16f));
            Box(_lantern, "Top", wood, new Vector3(0f, 0.17f, 0f), new Vector3(0.26f, 0.04f, 0.26f));
            Box(_lantern, "Bottom", wood, new Vector3(0f, -0.17f, 0f), new Vector3(0.26f, 0.04f, 0.26f));

            // Point light in the ghost colour; Idle and Play vary its intensity and range from
            // these values.
            _light = new GameObject("Light").AddComponent<Light>();
            _light.transform.SetParent(_lantern, false);
            _light.type = LightType.Point;
            _light.color = Ghost;
            _light.range = 14f;
            _light.intensity = 3f;

            // The keeper is parented to the root, not the boat, so he stands on the dock until
            // Step moves him aboard; yaw + 180 faces him back toward shore.
            _keeper = new GameObject("Ferryman").transform;
            _keeper.SetParent(_root.transform, false);
            _floor = bottom;
            _keeper.position = DockSpot;
            _keeper.rotation = Quaternion.Euler(0f, yaw + 180f, 0f);

            // Child that carries the visible body, so the crossing sway tilts the figure while the
            // keeper transform follows the boat.
            _poleRig = new GameObject("Body").transform;
            _poleRig.SetParent(_keeper, false);

            Mesh gent = Models.Mesh("ferryman");
            if (gent != null)
            {
                // ramené à deux mètres de haut, posé par les pieds
                Bounds b = gent.bounds;
                // Scales the model to 2 m tall, centred on x and z, with its lowest point at the
                // keeper's feet. Example: a 1 m tall model gets scale 2.
                float scale = 2f / Mathf.Max(0.01f, b.size.y);
                GameObject model = new GameObject("Model");
                model.transform.SetParent(_poleRig, false);
                model.transform.localScale = Vector3.one * scale;
                model.transform.localPosition = new Vector3(-b.center.x * scale, -b.min.y * scale, -b.center.z * scale);
                model.AddComponent<MeshFilter>().sharedMesh = gent;
                MeshRenderer r = model.AddComponent<MeshRenderer>();
                r.sharedMaterial = Models.Material("ferryman", 0.25f);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // Glowing eyes at 1.8 m, near the top of the 2 m figure.
                Sphere(_poleRig, "EyeL", glow, new Vector3(-0.045f, 1.8f, 0.09f), Vector3.one * 0.03f);
                Sphere(_poleRig, "EyeR", glow, new Vector3(0.045f, 1.8f, 0.09f), Vector3.one * 0.03f);
            }
            else
            {
                // silhouette de secours : une robe, une capuche et un visage creux
                Part(_poleRig, "Robe", RobeMesh(), black, Vector3.zero, Vector3.one);
                Sphere(_poleRig, "Hood", black, new Vector3(0f, 1.66f, -0.02f), new Vector3(0.44f, 0.50f, 0.46f));
                Sphere(_poleRig, "Face", hollow, new Vector3(0f, 1.62f, 0.15f), new Vector3(0.27f, 0.32f, 0.14f));
            }

            // The passenger sits at hull-bottom height, 0.3 m forward of the boat centre.
            _seat = new GameObject("Seat").transform;
            _seat.SetParent(_boat, false);
            _seat.localPosition = new Vector3(0f, bottom, 0.30f);

            // Parented to the root, not the boat; Beam places it at the boat's x and z at water
            // height each frame.
            _beam = new GameObject("Beam").transform;
            _beam.SetParent(_root.transform, false);
            Shader spriteShader = Shader.Find("Sprites/Default");
            // Both materials sit in the transparent queue range, and the core's higher queue draws
            // it after the halo.
            _beamOuter = new Material(spriteShader) { renderQueue = 3100 };
            _beamCore = new Material(spriteShader) { renderQueue = 3101 };
            // A cylinder primitive is 2 units tall, so a y scale of 60 makes it 120 m; raised 60
            // m, it spans from the water up to 120 m.
            Primitive(PrimitiveType.Cylinder, _beam, "Halo", _beamOuter, Vector3.up * 60f,
                      new Vector3(1.1f, 60f, 1.1f), Quaternion.identity).GetComponent<Renderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            Primitive(PrimitiveType.Cylinder, _beam, "Core", _beamCore, Vector3.up * 60f,
                      new Vector3(0.25f, 60f, 0.25f), Quaternion.identity).GetComponent<Renderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;

            // Mist over a flat 3.5 m circle around the boat; the rotation lays the circle
            // horizontal.
            _mist = Particles(_boat, "Mist", 3f, 5f, 1.2f, BoatOffset, new Color(0.75f, 0.95f, 0.9f, 0.18f), 14f);
            var mshape = _mist.shape;
            mshape.shapeType = ParticleSystemShapeType.Circle;
            mshape.radius = 3.5f;
            mshape.rotation = new Vector3(90f, 0f, 0f);

            // Ripples emit nothing at rest; Play turns them on while the boat moves or sinks. Each
            // ring lies flat and grows from 0.4 to 3 times its size over its life.
            _ripples = Particles(_boat, "Ripples", 2f, 3f, 0.6f, 1.2f, new Color(0.8f, 1f, 0.95f, 0.35f), 0f);
            _ripples.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            _ripples.GetComponent<ParticleSystemRenderer>().material.mainTexture = Ring();
            var rsize = _ripples.sizeOverLifetime;
            rsize.enabled = true;
            rsize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 3f));

            // Bubbles emit nothing until the sinking. The negative gravity makes them rise, from a
            // box about the hull's footprint.
            _bubbles = Particles(_boat, "Bubbles", 0.6f, 1.2f, 0.08f, 0.22f, new Color(0.85f, 1f, 0.95f, 0.8f), 0f);
            var main = _bubbles.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
            main.gravityModifier = -0.1f;
            var bshape = _bubbles.shape;
            bshape.shapeType = ParticleSystemShapeType.Box;
            bshape.scale = new Vector3(1.4f, 0.1f, 3.6f);

            // A thin cone from the lantern; the -90 degree rotation points it upward. It runs at
            // rest and Play silences it.
            _beacon = Particles(_lantern, "Beacon", 3f, 4.5f, 0.15f, 0.35f, new Color(0.6f, 1f, 0.85f, 0.5f), 10f);
            var bmain = _beacon.main;
            bmain.startSpeed = new ParticleSystem.MinMaxCurve(3f, 5f);
            var bcone = _beacon.shape;
            bcone.shapeType = ParticleSystemShapeType.Cone;
            bcone.angle = 3f;
            bcone.radius = 0.05f;
            bcone.rotation = new Vector3(-90f, 0f, 0f);

            // Looping 3D sources, silent if their clip is missing from the sound bank.
            _whisper = Source(_keeper.gameObject, "FERRY_WHISPER", 2f, 22f, 0.8f, true);
            _water = Source(_boat.gameObject, "FERRY_WATER", 2f, 18f, 0.5f, true);
        }

        // ---------------------------------------------------------------- la pose au repos

        private void Idle()
        {
            // Runs only after a build. The boat bobs 4 cm and rocks 1.5 degrees in pitch and 2 in
            // roll, the keeper sways 2 degrees, and the light flickers between 2.6 and 3.2.
            if (_boat == null || _keeper == null || _light == null) return;
            float t = Time.time;
            _boat.position = new Vector3(_boat.position.x, _waterY + Mathf.Sin(t * 1.1f) * 0.04f, _boat.position.z);
            _boat.rotation = Quaternion.Euler(Mathf.Sin(t * 0.9f) * 1.5f, _yaw, Mathf.Sin(t * 0.7f) * 2f);
            _keeper.position = DockSpot;
            _keeper.rotation = Quaternion.Euler(Mathf.Sin(t * 0.6f) * 2f, _yaw + 180f, 0f);
            _light.intensity = 2.6f + 0.6f * Mathf.PerlinNoise(t * 3f, 0f);

            Beam(1f);
        }

        /// <summary>
        /// Cross(up, forward) is the pier's right, so the keeper stands 1.1 m to the right and 0.2
        /// m back toward shore from the pier end.
        /// </summary>
        private Vector3 DockSpot => _pos + Vector3.Cross(Vector3.up, _fwd) * 1.1f - _fwd * 0.2f;
        /// <summary>
        /// 1.3 m behind the boat centre at hull-bottom height, in world space, so it follows the
        /// boat as it sails and sinks.
        /// </summary>
        private Vector3 SternSpot => _boat.TransformPoint(new Vector3(0f, _floor, -1.3f));

        // ---------------------------------------------------------------- le faisceau

        private void Beam(float alpha)
        {
            // Alpha at or below 0.01 hides the beam, which is how Play's Beam(0) removes it. The
            // pulse swings between 0.5 and 1, scaling the halo's alpha up to 0.16 and the core's
            // up to 0.5.
            if (_beam == null) return;
            _beam.gameObject.SetActive(alpha > 0.01f);
            _beam.position = new Vector3(_boat.position.x, _waterY, _boat.position.z);
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 2.2f);
            _beamOuter.color = new Color(Ghost.r, Ghost.g, Ghost.b, 0.16f * pulse * alpha);
            _beamCore.color = new Color(0.85f, 1f, 0.92f, 0.5f * pulse * alpha);
        }

        // ---------------------------------------------------------------- la touche

        private bool CanBoard(PlayerController local)
        {
            // The player must be alive, Riding must be on, a scene must be built, and the player
            // must be within FerryReach of the pier end measured horizontally.
            return local != null && !local.IsDead && Plugin.Riding && _root != null
                   && Flat(local.transform.position - _pos) <= Plugin.FerryReach;
        }

        private void Prompt()
        {
            PlayerController local = PlayerController.Local;
            // Leaving range or dying drops any progress at once.
            if (!CanBoard(local)) { _hold = 0f; return; }

            bool held = Input.GetKey(Plugin.FerryKey);
            // Holding adds real time; releasing drains at twice that rate, so 1.2 s of progress is
            // gone 0.6 s after release.
            _hold = held ? _hold + Time.deltaTime : Mathf.MoveTowards(_hold, 0f, Time.deltaTime * 2f);
            // While the key is held, the holding signal goes out at most every 0.3 s.
            if (held && Time.time >= _nextSignal) { _nextSignal = Time.time + 0.3f; Plugin.SignalHolding(local); }
            // A request needs 2.5 s of hold and at least 3 s since the last one; progress resets
            // after each request.
            if (_hold >= HoldSeconds && Time.time - _requestedAt > 3f)
            {
                _requestedAt = Time.time;
                _hold = 0f;
                Plugin.RequestSacrifice(local);
            }
        }

        // ---------------------------------------------------------------- la cinématique

        private void Begin()
        {
            // Resetting _lastT makes the time-zero cue fire on the first Play.
            _running = true; _lastT = -1f;
            // The payer is looked up by the index Plugin reports; if not found, the name shows "?"
            // and no double is made.
            _victim = PlayerLookup.ByIndex(Plugin.Sacrificer);
            _victimName = _victim != null ? _victim.PlayerData.Username.ToString() : "?";
            // les autres joueurs voient la scène avec leur propre modèle ; celui qui paye ne se voit pas.
            PlayerController local = PlayerController.Local;
            // Other living players switch on their third-person models so they appear in the shot;
            // the payer's model is handled by MakeDouble.
            if (local != null && !local.IsDead && local != _victim) local.ShowThirdPersonModels(true);
            // Needs the root from Build; without a built scene no double is made.
            MakeDouble();

            Log.Info("[WildHunt] Cinématique du passeur.");
        }

        private void End()
        {
            // The local player's third-person models go off, and the payer's come back unless the
            // payer is the local player. The whole scene is dropped; Update rebuilds it if FerryOn
            // still reports a pier.
            _running = false;
            PlayerController local = PlayerController.Local;
            if (local != null && !local.IsDead) local.ShowThirdPersonModels(false);
            if (_victim != null) _victim.ShowThirdPersonModels(_victim != local);
            if (_double != null) Destroy(_double);
            _double = null; _victim = null;

            if (_root != null) { Destroy(_root); _root = null; }
        }

        // ---------------------------------------------------------------- la scène

        private bool Cue(float t, float at) { return _lastT < at && t >= at; }

        private void Play(float t)
        {
            // Nothing to animate without a built boat.
            if (_boat == null) return;

            // Cue fires each sound once, on the first frame whose time reaches the mark, even if
            // frames skip past it. Example: _lastT 11.4 and t 11.52 fire the sinking sound.
            if (Cue(t, 0f)) { Sfx("FERRY_BELL", 0.9f, 1f); _flash = 0.5f; }
            if (Cue(t, 0.8f)) Sfx("HUNT_SWEEP", 0.9f, 1f);
            if (Cue(t, 4.5f)) Sfx("FERRY_MUSIC", 0.85f, 1f);
            if (Cue(t, Sinks)) Sfx("FERRY_SINK", 1f, 1f);
            // The title lasts 5 s of real time from the calm mark.
            if (Cue(t, Calm)) _titleUntil = Time.time + 5f;

            // The idle beam is hidden for the whole cutscene.
            Beam(0f);

            // la barque s'éloigne du ponton, puis sombre.
            float away = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - Departs) / 6.5f));
            // away rises smoothly from 0 to 1 between 6 and 12.5 s, sinkK between 11.5 and 15.3 s.
            // Example: at t 9.25, (9.25 - 6) / 6.5 is 0.5, so the boat is 2.6 + 8 = 10.6 m out.
            float sinkK = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - Sinks) / (Calm - Sinks)));
            // Short 6 cm dips during 3.2 to 3.8 s and 4.8 to 5.5 s, around the two boardings.
            float jolt = (t > 3.2f && t < 3.8f) || (t > 4.8f && t < 5.5f) ? 0.06f : 0f;
            Vector3 ahead = _pos + _fwd * (BoatOffset + away * SailDistance);

            // The bob fades out as the boat sinks, and sinking adds up to 2.4 m of drop.
            _boat.position = new Vector3(ahead.x,
                                         _waterY + Mathf.Sin(Time.time * 1.1f) * 0.04f * (1f - sinkK) - jolt - sinkK * SinkDepth,
                                         ahead.z);
            // la barque bascule en s'enfonçant
            _boat.rotation = Quaternion.Euler(-12f * sinkK + Mathf.Sin(Time.time * 0.9f) * 1.5f * 1f,
                                              _yaw, Mathf.Sin(Time.time * 0.7f) * 2f * (1f - sinkK));

            // le passeur monte à l'arrière, puis le passager s'assoit
            Keeper(t);
            // Both run after the boat has moved this frame, so the stern spot, seat and final
            // rotation they read follow the boat.
            Passenger(t);

            // il se balance sur sa perche pendant la traversée
            float drift = t > 5.6f && t < 12.5f ? Mathf.Sin((t - 5.6f) * 2.2f) : 0f;
            // Between 5.6 and 12.5 s the body sways up to 7 degrees in pitch and 3 in roll;
            // outside that range it stands straight.
            _poleRig.localRotation = Quaternion.Euler(drift * 7f, 0f, drift * 3f);

            // From 0.8 to 5.5 s noise adds up to 6 intensity and 12 m of range. From 14.3 s the
            // light fades to nothing by 15.9 s.
            float gust = t > 0.8f && t < 5.5f ? Mathf.PerlinNoise(Time.time * 12f, 1f) * 6f : 0f;
            float lit = 1f - Mathf.Clamp01((t - 14.3f) / 1.6f);
            _light.intensity = (2.8f + gust) * lit;
            _light.range = 14f + gust * 2f;

            // Ripples run only while the boat is sailing or sinking, not at either end. Bubbles
            // run from the start of the sinking until 16.8 s, falling from 120 to 48 per second.
            // The mist thickens to 54 per second, and the beacon is off.
            var remit = _ripples.emission; remit.rateOverTime = away > 0f && away < 1f || sinkK > 0f && sinkK < 1f ? 6f : 0f;
            var bemit = _bubbles.emission; bemit.rateOverTime = sinkK > 0f && t < 16.8f ? 120f * (1f - sinkK * 0.6f) : 0f;
            var memit = _mist.emission; memit.rateOverTime = 14f + sinkK * 40f;
            var temit = _beacon.emission; temit.rateOverTime = 0f;

            // The water loop fades to silence as the boat goes under.
            if (_water != null) _water.volume = 0.5f * (1f - sinkK);
        }

        private void Keeper(float t)
        {
            // Before 1.8 s the keeper stays on the dock. He turns from shore-facing toward the
            // passenger, or the pier end without one, over 0.8 s. He then nods up to 10 degrees,
            // peaking at 1.3 s and done by 1.7 s. After that he walks to the stern over 1.8 s with
            // a 0.4 m hop.
            Vector3 stern = SternSpot;
            if (t < KeeperBoards)
            {
                // on lève le regard vers le passager avant de prendre sa perche
                Vector3 look = (_double != null ? _double.transform.position : _pos) - DockSpot; look.y = 0f;
                // If the target is almost straight above the dock spot, the turn falls back to the
                // dock facing.
                Quaternion faceUp = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look.normalized)
                                                              : Quaternion.Euler(0f, _yaw + 180f, 0f);
                Quaternion dock = Quaternion.Euler(0f, _yaw + 180f, 0f);
                _keeper.position = DockSpot;
                _keeper.rotation = Quaternion.Slerp(dock, faceUp, Mathf.Clamp01(t / 0.8f)) *
                                   Quaternion.Euler(t > 0.9f ? Mathf.Sin(Mathf.Clamp01((t - 0.9f) / 0.8f) * Mathf.PI) * 10f : 0f, 0f, 0f);
                return;
            }
            // k reaches 1 at 3.6 s and stays there, so later frames keep him pinned to the moving
            // stern in the boat's rotation.
            float k = Mathf.Clamp01((t - KeeperBoards) / 1.8f);
            Step(_keeper, DockSpot, stern, k, _boat.rotation, 0.4f);
        }

        private void Passenger(float t)
        {
            // From 3.2 s the double walks to the seat over 2.2 s with a 0.45 m hop, then stays
            // seated, following the boat.
            if (_double == null || t < PlayerBoards) return;
            float k = Mathf.Clamp01((t - PlayerBoards) / 2.2f);
            Step(_double.transform, _doubleStart, _seat.position, k, _boat.rotation, 0.45f);
        }

        /// <summary>
        /// Monter : quelques petits pas, puis un saut par-dessus le bord.
        /// </summary>
        private static void Step(Transform who, Vector3 from, Vector3 to, float k, Quaternion final, float hop)
        {
            // The smoothstep s drives position. Until 60 percent of the way, small steps bounce up
            // to 4 cm; the last 40 percent is one half-sine hop. Example: k 0.8 gives (0.2 / 0.4)
            // times pi, the top of the hop.
            float s = k * k * (3f - 2f * k);          // départ lent, arrivée lente
            Vector3 p = Vector3.Lerp(from, to, s);
            float h = k > 0.6f ? Mathf.Sin((k - 0.6f) / 0.4f * Mathf.PI) * hop : Mathf.Abs(Mathf.Sin(k * 18f)) * 0.04f * (k < 1f ? 1f : 0f);
            who.position = p + Vector3.up * h;

            Vector3 ahead = to - from;
            ahead.y = 0f;
            Quaternion face = ahead.sqrMagnitude > 0.01f ? Quaternion.LookRotation(ahead.normalized) : final;
            // The walker faces the direction of travel, then turns to the final rotation over the
            // last quarter, reaching it at k = 1.
            who.rotation = Quaternion.Slerp(face, final, Mathf.Clamp01((k - 0.75f) / 0.25f));
        }

        /// <summary>
        /// Le corps tel qu’il est : la mesh bakée de son skin, figée à l’endroit où il se tient.
        /// </summary>
        private void MakeDouble()
        {
            // Needs a known victim and a built scene. It picks the skinned mesh with the most
            // vertices, inactive children included, as the body.
            if (_victim == null || _root == null) return;

            // le plus grand : corps et tête, pas les accessoires
            SkinnedMeshRenderer skin = null;
            foreach (SkinnedMeshRenderer r in _victim.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.sharedMesh != null && (skin == null || r.sharedMesh.vertexCount > skin.sharedMesh.vertexCount))
                    skin = r;
            if (skin == null) return;

            Mesh baked = new Mesh();
            // Freezes the current pose into a new static mesh.
            skin.BakeMesh(baked, true);

            Vector3 spot = _victim.transform.position;
            Quaternion facing = Quaternion.Euler(0f, _victim.transform.eulerAngles.y, 0f);

            // le vrai modèle s'efface, le double prend sa place
            _victim.ShowThirdPersonModels(false);

            _double = new GameObject("Passenger");
            _double.transform.SetParent(_root.transform, false);
            _double.transform.position = spot;
            _double.transform.rotation = facing;

            GameObject body = new GameObject("Body");
            body.transform.SetParent(_double.transform, false);
            // Expressing the skin's offset and rotation in the double's yaw-only frame puts the
            // body exactly where the skinned mesh stood, with the double at the victim's spot.
            body.transform.localPosition = Quaternion.Inverse(facing) * (skin.transform.position - spot);
            body.transform.localRotation = Quaternion.Inverse(facing) * skin.transform.rotation;

            body.AddComponent<MeshFilter>().sharedMesh = baked;
            // Reuses the victim's own materials, so the double looks like the player.
            body.AddComponent<MeshRenderer>().sharedMaterials = skin.sharedMaterials;
            _doubleStart = spot;
        }

        /// <summary>Le cadre, calculé à partir de l’heure de la scène.</summary>
        private void PlaceCamera(Camera cam)
        {
            // Four shots chosen by scene time; negative time is clamped to zero.
            float t = Mathf.Max(0f, Plugin.FerryTime);
            Vector3 side = Vector3.Cross(Vector3.up, _fwd);
            // If the boat is gone, its rest spot stands in for it.
            Vector3 boat = _boat != null ? _boat.position : _pos + _fwd * BoatOffset;

            // au début, on regarde le passeur sur le ponton
            Vector3 dock = DockSpot;

            Vector3 eye, target;
            if (t < KeeperBoards)
            {
                // First shot: behind and to the left of the keeper, at 1.7 m, looking at his head
                // height.
                eye = dock - _fwd * 2.4f - side * 0.9f + Vector3.up * 1.7f;
                target = dock + Vector3.up * 1.55f;
            }
            else if (t < Departs)
            {
                // on recule pour voir les deux et la barque qui s'éloigne
                float away = Mathf.SmoothStep(0f, 1f, (t - KeeperBoards) / (Departs - KeeperBoards));
                // Second shot: a side view from 7.5 m to the right and 6 m out from the pier,
                // rising from 2.6 to 3.8 m. It aims a little past the midpoint between pier and
                // boat.
                eye = _pos + _fwd * 6f + side * 7.5f + Vector3.up * (BoatOffset + away * 1.2f);
                target = Vector3.Lerp(_pos, boat, 0.55f) + Vector3.up * (1.1f + away * 0.8f);
            }
            else if (t < Calm)
            {
                // on revient derrière le ponton et on suit la barque jusqu'à ce qu'elle disparaisse
                float k = Mathf.SmoothStep(0f, 1f, (t - Departs) / (Calm - Departs));
                // Third shot: just behind the pier end, rising from 1.8 to 2.6 m; the aim drops
                // from 0.8 to 0.2 m above the boat as it sinks.
                eye = _pos - _fwd * 1.2f + Vector3.up * (1.8f + k * 0.8f) + side * 0.6f;
                target = boat + Vector3.up * (0.8f - k * 0.6f);
            }
            else
            {
                // Last shot: over 2.2 s the eye rises from 2.6 to 4.1 m and looks toward the spot
                // 18.6 m out where the boat went down.
                float k = Mathf.SmoothStep(0f, 1f, (t - Calm) / 2.2f);
                eye = _pos - _fwd * 1.2f + Vector3.up * (BoatOffset + k * 1.5f);
                target = _pos + _fwd * (BoatOffset + SailDistance) + Vector3.up * (0.2f + k * 2f);
            }
            cam.transform.position = eye;
            // World up keeps the horizon level in every shot.
            cam.transform.rotation = Quaternion.LookRotation((target - eye).normalized, Vector3.up);
        }

        // ---------------------------------------------------------------- les lettres

        private void OnGUI()
        {
            // The styles are made in the first OnGUI call, where GUI.skin is available. Font sizes
            // follow the screen height: at 1080 px the prompt is 26, the title 90 and the subtitle
            // 34.
            float w = Screen.width, h = Screen.height;
            if (_prompt == null)
            {
                _prompt = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(h / 42f), fontStyle = FontStyle.Bold, richText = true };
                _title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(h / 12f), fontStyle = FontStyle.Bold };
                _sub = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(h / 32f), fontStyle = FontStyle.Italic, richText = true };
            }

            // la scène a son cadre : deux bandes noires qui entrent puis ressortent à la fin
            if (_running)
            {
                float t = Plugin.FerryTime;
                // The bars slide in over the first 0.6 s and out over the last 0.6 s before
                // FerrySeconds, up to 11 percent of the screen height each (119 px at 1080).
                float bar = Mathf.Clamp01(t / 0.6f) * Mathf.Clamp01((Plugin.FerrySeconds - t) / 0.6f) * h * 0.11f;
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(0, 0, w, bar), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0, h - bar, w, bar), Texture2D.whiteTexture);
            }

            // A full-screen tint whose alpha is the decaying _flash.
            if (_flash > 0f)
            {
                GUI.color = new Color(0.8f, 1f, 0.92f, _flash);
                GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture);
            }

            GUI.color = Color.white;
            // The prompt shows only outside the cutscene, and only when the local player meets the
            // boarding conditions.
            if (!_running && CanBoard(PlayerController.Local))
            {
                string text = Translations.Text(
                    $"Maintiens <b>[{Plugin.FerryKey}]</b> : monter dans la barque — <color=#8cffd9>tu paies le passage de ta vie, la Chasse s'en va</color>",
                    $"Hold <b>[{Plugin.FerryKey}]</b>: board the boat — <color=#8cffd9>you pay the passage with your life, the Hunt leaves</color>");
                Rect box = new Rect(0, h * 0.6f, w, h * 0.05f);
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                // The shadow copy drops the colour tags so the black tint applies to all of it;
                // bold tags are kept so the shadow matches the text's shape.
                GUI.Label(new Rect(box.x + 2, box.y + 2, box.width, box.height),
                          System.Text.RegularExpressions.Regex.Replace(text, "<color=[^>]+>|</color>", ""), _prompt);
                GUI.color = Color.white;
                GUI.Label(box, text, _prompt);

                if (_hold > 0f)
                {
                    // A bar 22 percent of the screen width, centred, just under the prompt box.
                    float bw = w * 0.22f, bh = h * 0.012f, bx = (w - bw) / 2, by = box.yMax + h * 0.01f;
                    GUI.color = new Color(0f, 0f, 0f, 0.6f);
                    GUI.DrawTexture(new Rect(bx, by, bw, bh), Texture2D.whiteTexture);
                    GUI.color = Ghost;
                    // The fill shows progress toward the 2.5 s hold.
                    GUI.DrawTexture(new Rect(bx, by, bw * Mathf.Clamp01(_hold / HoldSeconds), bh), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
            }

            // Over the 5 s title, alpha rises during the first 0.6 s and falls during the last
            // second. Example: 4.7 s left gives (5 - 4.7) / 0.6 = 0.5.
            float left = _titleUntil - Time.time;
            if (left > 0f)
            {
                float a = Mathf.Clamp01(left / 1f) * Mathf.Clamp01((5f - left) / 0.6f);
                Rect box = new Rect(0, h * 0.32f, w, h * 0.14f);
                GUI.color = new Color(0f, 0f, 0f, 0.8f * a);
                // Shadow offset by 4 px under the coloured title.
                GUI.Label(new Rect(box.x + 4, box.y + 4, box.width, box.height), Translations.Text("LE PRIX DU PASSAGE", "THE PRICE OF PASSAGE"), _title);
                GUI.color = new Color(Ghost.r, Ghost.g, Ghost.b, a);
                GUI.Label(box, Translations.Text("LE PRIX DU PASSAGE", "THE PRICE OF PASSAGE"), _title);
                GUI.color = new Color(0.9f, 1f, 0.95f, a);
                GUI.Label(new Rect(0, box.yMax, w, h * 0.06f),
                          Translations.Text(
                              $"<b>{_victimName}</b> a payé le passage. La Chasse sauvage s'en retourne.",
                              $"<b>{_victimName}</b> paid the passage. The Wild Hunt returns whence it came."), _sub);
                GUI.color = Color.white;
            }
        }

        // ---------------------------------------------------------------- construction des formes

        private static Mesh HullMesh()
        {
            // des cadres en demi-cercle le long de la coque : pointue aux deux bouts,
            // plus large et plus profonde au milieu, le plat-bord remontant vers les extrémités.
            const int cols = 18, rings = 7;
            // Builds 19 cross-sections from bow to stern, each a half-ring of 8 points. At the
            // middle point the height is gunwaleY minus (depth + gunwaleY), that is -depth, so the
            // keel lies 0.42 m down at mid-length and 0.15 m at the ends.
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();

            for (int i = 0; i <= cols; i++)
            {
                float a = i / (float)cols;
                // The hull runs from -2.2 to 2.2 m along z, the 4.4 m length the loaded model is
                // scaled to.
                float z = (a - 0.5f) * 4.4f;
                // demi-largeur : 2 cm aux deux bouts, 0.74 au milieu
                float halfW = 0.72f * Mathf.Pow(Mathf.Sin(Mathf.PI * a), 0.65f) + 0.02f;
                // le plat-bord monte vers l'avant et vers l'arrière
                float gunwaleY = 0.18f + 0.40f * Mathf.Pow(Mathf.Abs(2f * a - 1f), 3f);
                // plus profonde au centre
                float depth = 0.42f * (0.35f + 0.65f * Mathf.Pow(Mathf.Sin(Mathf.PI * a), 0.4f));

                for (int j = 0; j <= rings; j++)
                {
                    float k = Mathf.PI * j / rings;
                    // Each half-ring runs from -halfW on one side, down to the keel, and up to
                    // +halfW on the other.
                    v.Add(new Vector3(-Mathf.Cos(k) * halfW, gunwaleY - Mathf.Sin(k) * (depth + gunwaleY), z));
                }
            }

            // Vertices are stored section by section, so the next section's matching point is one
            // row (8 vertices) further on.
            int row = rings + 1;
            for (int i = 0; i < cols; i++)
            {
                for (int j = 0; j < rings; j++)
                {
                    int a = i * row + j, b = a + row;
                    // Each quad is added twice with opposite windings, so the open hull shows from
                    // inside and outside.
                    t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                    t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }

            Mesh m = new Mesh { name = "FerryHull" };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// A lathe of 6 height cuts by 21 points, flattened front to back by 0.85. The fixed seed
        /// gives the same ragged hem on every build.
        /// </summary>
        private static Mesh RobeMesh()
        {
            // les coupes de la robe, du bas vers l'encolure : hauteur, rayon
            float[][] cuts = { new[] { 0f, 0.40f }, new[] { 0.35f, 0.36f }, new[] { 0.9f, 0.29f }, new[] { 1.3f, 0.26f }, new[] { 1.5f, 0.20f }, new[] { 1.56f, 0.05f } };
            int cols = 20;
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            System.Random rng = new System.Random(3);

            for (int i = 0; i < cuts.Length; i++)
            {
                for (int j = 0; j <= cols; j++)
                {
                    float a = 2f * Mathf.PI * j / cols;
                    // Only the hem ring is altered: its radius widens by up to 20 percent, and
                    // every other point drops 8 to 16 cm for a jagged edge.
                    float hem = cuts[i][1] * (1f + (i == 0 ? (float)rng.NextDouble() * 0.2f : 0f));
                    float y = cuts[i][0] - (i == 0 && j % 2 == 0 ? 0.08f + (float)rng.NextDouble() * 0.08f : 0f);
                    v.Add(new Vector3(Mathf.Sin(a) * hem, y, Mathf.Cos(a) * hem * 0.85f));
                }
            }
            // Rings are stored one after another, so a point's neighbour on the next ring is 21
            // vertices further on.
            int row = cols + 1;
            for (int i = 0; i < cuts.Length - 1; i++)
                for (int j = 0; j < cols; j++)
                {
                    int a = i * row + j, b = a + row;
                    t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                    t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }

            Mesh m = new Mesh { name = "FerrymanRobe" };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // ---------------------------------------------------------------- matériaux

        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        private static Material Lit(Color c, float smooth)
        {
            // Uses the URP Lit shader, or Standard if that is not found; colour and smoothness are
            // set through URP property names.
            Material m = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", smooth);
            return m;
        }

        private static Material Unlit(Color c)
        {
            // Tries a sprite shader tinted with the colour; without it, it falls back to a black
            // lit material that emits the colour instead.
            Shader s = Shader.Find("Sprites/Default");
            if (s == null) { Material a = Lit(Color.black, 0); a.EnableKeyword("_EMISSION"); a.SetColor("_EmissionColor", c); return a; }
            return new Material(s) { color = c };
        }

        private static GameObject Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, Vector3 scale)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        private static GameObject Primitive(PrimitiveType type, Transform parent, string name, Material mat,
                                            Vector3 pos, Vector3 scale, Quaternion rot)
        {
            // The primitive's collider is removed, so the props are visual only and block nothing.
            GameObject go = GameObject.CreatePrimitive(type);
            Object.Destroy(go.GetComponent<Collider>());
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.transform.localRotation = rot;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        private static GameObject Box(Transform p, string n, Material m, Vector3 pos, Vector3 scale)
        { return Primitive(PrimitiveType.Cube, p, n, m, pos, scale, Quaternion.identity); }

        private static GameObject Sphere(Transform p, string n, Material m, Vector3 pos, Vector3 scale)
        { return Primitive(PrimitiveType.Sphere, p, n, m, pos, scale, Quaternion.identity); }

        private static GameObject Capsule(Transform p, string n, Material m, Vector3 pos, Vector3 scale, Quaternion rot)
        { return Primitive(PrimitiveType.Capsule, p, n, m, pos, scale, rot); }

        // ---------------------------------------------------------------- particules et audio

        private static ParticleSystem Particles(Transform parent, string name, float lifeMin, float lifeMax,
                                                float sizeMin, float sizeMax, Color color, float rate)
        {
            // Each system is stopped and cleared before it is configured, then started at the end.
            // World simulation space leaves emitted particles in place as the boat moves.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = 0.1f;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = color;
            main.maxParticles = 1500;

            var emission = ps.emission;
            emission.rateOverTime = rate;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Each particle fades in over the first 20 percent of its life and out to zero by its
            // end, on top of its start colour.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            ps.GetComponent<ParticleSystemRenderer>().material =
                new Material(Shader.Find("Sprites/Default")) { mainTexture = Dot(), renderQueue = 3100 };
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Created once and shared by every build and every particle material.
        /// </summary>
        private static Texture2D _dot, _ring;

        private static Texture2D Dot()
        {
            if (_dot != null) return _dot;
            _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // d is the pixel's distance from the centre on a -1 to 1 grid, and alpha is (1
                    // - d) squared, so the centre is nearly opaque and the corners are empty.
                    float d = new Vector2((x + 0.5f) / 32f * 2f - 1f, (y + 0.5f) / 32f * 2f - 1f).magnitude;
                    float f = Mathf.Clamp01(1f - d);
                    _dot.SetPixel(x, y, new Color(1, 1, 1, f * f));
                }
            _dot.Apply();
            return _dot;
        }

        private static Texture2D Ring()
        {
            if (_ring != null) return _ring;
            _ring = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float d = new Vector2((x + 0.5f) / 64f * 2f - 1f, (y + 0.5f) / 64f * 2f - 1f).magnitude;
                    // The alpha peaks on the circle of radius 0.8 and reaches zero 0.12 either
                    // side, drawing a soft ring between 0.68 and 0.92.
                    _ring.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1f - Mathf.Abs(d - 0.8f) / 0.12f)));
                }
            _ring.Apply();
            return _ring;
        }

        private static AudioClip Clip(string key)
        {
            // Looks up a clip in the game's sound bank; it yields null if the manager, bank,
            // dictionary or key is missing.
            AudioManager.AudioBank bank = AudioManager.Instance != null ? AudioManager.Instance.soundBank : null;
            return bank != null && bank.dictionary != null && bank.dictionary.TryGetValue(key, out AudioClip c) ? c : null;
        }

        private static AudioSource Source(GameObject host, string key, float min, float max, float volume, bool loop)
        {
            AudioClip clip = Clip(key);
            // A 3D source with linear falloff between min and max distance, routed to the game's
            // SFX mixer group when the manager exists.
            AudioSource src = host.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = min; src.maxDistance = max;
            src.volume = volume; src.loop = loop;
            src.outputAudioMixerGroup = AudioManager.Instance != null
                ? AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.SFX) : null;
            if (clip != null) { src.clip = clip; src.Play(); }
            return src;
        }

        /// <summary>
        /// A one-shot 2D sound on its own object, skipped if the clip is missing. The object is
        /// destroyed once the clip, adjusted by pitch, has played, plus 0.2 s; a 3 s clip at pitch
        /// 1 lasts 3.2 s.
        /// </summary>
        private static void Sfx(string key, float volume, float pitch)
        {
            AudioClip clip = Clip(key);
            if (clip == null) return;
            GameObject go = new GameObject("FerrySfx");
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip; src.volume = volume; src.pitch = pitch;
            src.spatialBlend = 0f;
            src.outputAudioMixerGroup = AudioManager.Instance != null
                ? AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.SFX) : null;
            src.Play();
            Destroy(go, clip.length / pitch + 0.2f);
        }

        /// <summary>
        /// Shared by the light, the glow material, the beam halo, the hold bar and the title.
        /// </summary>
        private static readonly Color Ghost = new Color(0.55f, 1f, 0.85f);
    }
}
