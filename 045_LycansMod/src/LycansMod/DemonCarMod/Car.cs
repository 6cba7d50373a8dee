using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.DemonCarMod
{
    /// <summary>
    /// Her body on every peer, drawn from the replicated CarState (placeholder art: a dark box with
    /// headlights and a jaw), her reactions to ka.hit / ka.devour / ka.shot, a dead local player's
    /// wheel, and what the host's brain asks of the world: the ground, roofs and walls.
    /// </summary>
    internal sealed class Car : MonoBehaviour
    {
        private static Car _instance;

        private GameObject _body;
        private Transform _jaw;
        private Light _headL, _headR;
        private float _lastHonk, _flashUntil;
        private Color _flash;

        public static void Install(GameObject host)
        {
            _instance = host.AddComponent<Car>();
            // Caméra prise en main pendant le réveil, seulement si l'hôte a activé la cinématique.
            On.LocalCameraHandler.LateUpdate += (orig, self) =>
            {
                CarState s = Plugin.State;
                if (Plugin.ShowCinematics && Plugin.Valid(s) && s.Phase == CarState.Waking && self != null && self.LocalCamera != null)
                {
                    // A slow orbit around her, from the start of the wake-up.
                    float t = Plugin.Now(s) - s.CineStart;
                    Vector3 at = s.Pos + Quaternion.Euler(0f, s.Yaw + 30f + t * 8f, 0f) * Vector3.forward * 7f + Vector3.up * 2f;
                    self.LocalCamera.transform.SetPositionAndRotation(at, Quaternion.LookRotation(s.Pos + Vector3.up * 0.8f - at, Vector3.up));
                    return;
                }
                orig(self);
            };
        }

        // ---------------------------------------------------------------------- the world, for her brain

        /// <summary>Height of the ground under a point (from 2.5 above to 6 below), NaN without ground.</summary>
        public static float GroundY(Vector3 pos)
        {
            float best = float.NaN, nearest = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up * 2.5f, Vector3.down, 8.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (Person(hit.collider) || hit.distance >= nearest) continue;
                nearest = hit.distance;
                best = hit.point.y;
            }
            return best;
        }

        /// <summary>Something above the head (a roof, a porch): out of her reach.</summary>
        public static bool Sheltered(Vector3 pos)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up * 1.2f, Vector3.up, 40f, ~0, QueryTriggerInteraction.Ignore))
                if (!Person(hit.collider)) return true;
            return false;
        }

        /// <summary>Her body cannot stand there facing yaw: a wall at the bumper on the side she moves
        /// toward (dir 0 = both), a drop, or a step (stairs, doorsteps) between her two axles.</summary>
        public static bool Blocked(Vector3 pos, float yaw, float dir)
        {
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            float front = GroundY(pos + fwd * (Plugin.Length * 0.5f));
            float back = GroundY(pos - fwd * (Plugin.Length * 0.5f));
            if (float.IsNaN(front) || float.IsNaN(back) || Mathf.Abs(front - back) > 0.5f) return true;
            for (int end = -1; end <= 1; end += 2)
            {
                if (dir != 0f && Mathf.Sign(dir) != end) continue;
                Vector3 bumper = pos + fwd * (end * Plugin.Length * 0.5f) + Vector3.up * 0.9f;
                foreach (Collider c in Physics.OverlapSphere(bumper, Plugin.Width * 0.5f, ~0, QueryTriggerInteraction.Ignore))
                    if (!Person(c)) return true;
            }
            return false;
        }

        /// <summary>Free distance ahead along dir at bonnet height, up to max.</summary>
        public static float Clearance(Vector3 pos, Vector3 dir, float max)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) return max;
            float free = max;
            foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up * 0.9f, dir.normalized, max, ~0, QueryTriggerInteraction.Ignore))
                if (!Person(hit.collider) && hit.distance < free) free = hit.distance;
            return free;
        }

        private static bool Person(Collider c) => c == null || c.GetComponentInParent<PlayerController>() != null;

        // ---------------------------------------------------------------------- each peer's reactions

        /// <summary>ka.hit: the victim feels it (flash, shake, sound up close), the others hear it there.</summary>
        public static void OnHit(PlayerController victim) => React(victim, "KA_HIT", new Color(1f, 1f, 1f, 0.7f), 0.8f);

        /// <summary>ka.devour: her jaws; the victim's screen goes red.</summary>
        public static void OnDevour(PlayerController victim) => React(victim, "KA_DEVOUR", new Color(0.6f, 0f, 0f, 0.9f), 2f);

        /// <summary>ka.shot: the bullet rings on her body.</summary>
        public static void OnShot(Vector3 at) => Sfx("KA_SHOT", at, 40f, 0.9f);

        private static void React(PlayerController victim, string clip, Color flash, float seconds)
        {
            if (_instance == null || victim == null) return;
            if (victim != PlayerController.Local) { Sfx(clip, victim.transform.position, 30f, 1f); return; }
            _instance._flash = flash;
            _instance._flashUntil = Time.time + seconds;
            try { AudioManager.Play(clip, AudioManager.MixerTarget.SFX, 1f, 1f); } catch { }
        }

        private static void Sfx(string clip, Vector3 at, float range, float volume)
        {
            try { AudioManager.PlayPosition(clip, at, AudioManager.MixerTarget.SFX, range, volume); } catch { }
        }

        // ---------------------------------------------------------------------- her body

        private void Update()
        {
            CarState s = Plugin.State;
            bool live = Plugin.Valid(s);
            Vector3 pos; float yaw, speed; int phase; bool charging;
            float eatAt, cineAt;
            // The tuner's preview (another mod) shows her where it wants, whatever the state.
            if (!Tuning.Preview(out pos, out yaw, out phase, out charging, out speed, out eatAt, out cineAt))
            {
                if (!live || s.Phase == CarState.None) { if (_body != null) _body.SetActive(false); return; }
                pos = s.Pos; yaw = s.Yaw; phase = s.Phase; charging = s.Charging; speed = s.Speed;
                eatAt = s.EatUntil; cineAt = s.CineStart;
            }
            if (_body == null) Build();
            _body.SetActive(true);
            float now = live ? Plugin.Now(s) : Time.time;
            float drift = live ? s.Drift : 0f;
            // The body slides a little into its drift; the replicated yaw stays the wheels' heading.
            _body.transform.SetPositionAndRotation(pos + Vector3.up * Tuning.Get("lift"),
                Quaternion.Euler(0f, yaw + drift * 0.35f, 0f));

            // Asleep: lights off. Waking: they blink. Hunting: full, brighter in a charge. Stalled: dim.
            bool awake = phase == CarState.Hunting || phase == CarState.Stalled || phase == CarState.Waking;
            float wake = phase == CarState.Waking ? Mathf.Repeat(now - cineAt, 1f) < 0.5f ? 1f : 0.2f : 1f;
            float head = !awake ? 0f : phase == CarState.Stalled ? 0.15f : (charging ? 1.4f : 1f) * wake;
            foreach (Light l in new[] { _headL, _headR })
            {
                l.enabled = head > 0f;
                l.intensity = Tuning.Get("headIntensity") * head;
                l.color = charging ? new Color(1f, 0.25f, 0.2f) : new Color(1f, 0.95f, 0.8f);
            }
            // The jaw: open while she wakes, chomping while she eats.
            float jaw = now < eatAt ? Mathf.Abs(Mathf.Sin(now * 14f)) : phase == CarState.Waking ? Mathf.Clamp01((now - cineAt) / Plugin.CineSeconds) : 0f;
            _jaw.localRotation = Quaternion.Euler(jaw * Tuning.Get("jawMax"), 0f, 0f);

            if (live && s.HonkAt > 0f && s.HonkAt != _lastHonk)
            {
                _lastHonk = s.HonkAt;
                Sfx("KA_HONK", pos, 60f, 1f);
            }
            if (live) Wheel(s);
        }

        private void Build()
        {
            _body = new GameObject("DemonCar");
            Shader lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Material paint = new Material(lit) { color = new Color(0.12f, 0.02f, 0.02f) };
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // No collider: she is not scenery, so her own body never blocks her senses.
            Destroy(box.GetComponent<Collider>());
            box.name = "Body";
            box.transform.SetParent(_body.transform, false);
            box.transform.localPosition = new Vector3(0f, 0.7f, 0f);
            box.transform.localScale = new Vector3(Plugin.Width, 1.1f, Plugin.Length);
            box.GetComponent<Renderer>().sharedMaterial = paint;
            _jaw = new GameObject("Jaw").transform;
            _jaw.SetParent(_body.transform, false);
            _jaw.localPosition = new Vector3(0f, Tuning.Get("jawY"), Plugin.Length * 0.5f);
            _headL = Headlight(-1f);
            _headR = Headlight(1f);
        }

        private Light Headlight(float side)
        {
            var go = new GameObject(side < 0f ? "HeadlightL" : "HeadlightR");
            go.transform.SetParent(_body.transform, false);
            go.transform.localPosition = new Vector3(Tuning.Get("headX") * side, Tuning.Get("headY"), Plugin.Length * 0.5f);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Spot;
            l.range = Tuning.Get("headRange");
            l.spotAngle = Tuning.Get("headAngle");
            return l;
        }

        // ---------------------------------------------------------------------- a dead player's wheel

        private void Wheel(CarState s)
        {
            PlayerController local = PlayerController.Local;
            if (local == null || !local.IsDead || (s.Phase != CarState.Hunting && s.Phase != CarState.Stalled)) return;
            // E takes the wheel (the host says yes to the first one only), E again lets go.
            if (Input.GetKeyDown(KeyCode.E) && !GhostHooks.IsRevenant(local.Index)) Plugin.RequestDrive(local, s.Driver != local.Index);
            if (s.Driver != local.Index) return;
            float throttle = (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1f : 0f);
            float steer = (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? 1f : 0f);
            bool horn = Input.GetKey(KeyCode.Space);
            // Only while a key is held: a second of silence hands her back to her own mind.
            if (throttle != 0f || steer != 0f || horn) Plugin.SendInput(local, throttle, steer, horn);
        }

        private void OnGUI()
        {
            if (Time.time < _flashUntil)
            {
                Color c = _flash;
                c.a *= Mathf.Clamp01(_flashUntil - Time.time);
                GUI.color = c;
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            CarState s = Plugin.State;
            PlayerController local = PlayerController.Local;
            if (!Plugin.ShowMessages || !Plugin.Valid(s) || local == null || !local.IsDead
                || (s.Phase != CarState.Hunting && s.Phase != CarState.Stalled) || GhostHooks.IsRevenant(local.Index)) return;
            string line = s.Driver == local.Index ? "Au volant de la Ka Maudite : [flèches] conduire · [Espace] klaxon · [E] lâcher"
                : s.Driver < 0 ? "[E] prendre le volant de la Ka Maudite" : null;
            if (line != null) GUI.Label(new Rect(0f, Screen.height * 0.85f, Screen.width, 30f), line);
        }
    }
}
