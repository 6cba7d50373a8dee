/*
 * Simulates a group of drifting ghost figures on the peer holding state authority and draws them
 * on every peer. Each frame, Update on the authority runs Think first, then Show, so the host
 * draws what it just wrote. Think steers one Brain per spectre between loot waypoints, sometimes
 * toward a nearby player, and away from candles. It hits players through Touch and writes every
 * slot into SpectreState. Show reads count, positions, yaw and seed back from SpectreState and
 * builds, smooths, animates and fades one Ghost per slot. Hits broadcast HitAction, and the
 * movement rule from Install slows players until their synchronized deadline.
 */
using Fusion;
using LycansMods.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LycansMod.SpectresMod
{
    /// <summary>
    /// Le mod des spectres. S'active avec la brume spectrale et la tempête maudite.
    ///
    /// Plusieurs spectres dérivent d'un loot de la carte à l'autre au ras du sol, et
    /// parfois vers un joueur proche. La lumière les fait fuir. Traverser l'un d'eux
    /// ralentit le joueur, lui donne la Paranoïa et, si réglé, l'écholocation.
    ///
    /// Les positions vivent dans un NetworkBehaviour décidé par l'hôte ; les autres
    /// clients lissent simplement ce qui est reçu. Tout le reste (visuels, son) est
    /// local et purement décoratif.
    /// </summary>
    internal sealed class Spectres : MonoBehaviour
    {
        /// <summary>
        /// Key used both by Register in Install and by Broadcast in Touch, so the handler and the
        /// sender must share this exact string.
        /// </summary>
        public const string HitAction = "spectres.hit";

        /// <summary>
        /// Ordering value handed to MovementRules.Before along with the rule name.
        /// </summary>
        private const int MovementPriority = 318;

        // 3 m de haut environ, plutôt flottant.
        private const float Scale = 2.35f;
        /// <summary>
        /// Height added above the ground point Shown when placing the ghost. The sine bob of ±0.15
        /// then keeps the pivot between 1.375 and 1.675 above it.
        /// </summary>
        private const float Lift = 1.525f;
        /// <summary>
        /// Horizontal reach used in Touch. The vertical window is checked separately there: from
        /// 1.5 below to 2.4 above the spectre's position.
        /// </summary>
        private const float HitRadius = 0.9f;

        /// <summary>
        /// Weather values compared with WeatherHooks.Current in Wanted.
        /// </summary>
        private const int SpectralMist = 111;
        private const int CursedStorm = 112;

        /// <summary>
        /// When true, Wanted skips the weather check, but Plugin.Enabled and the game state still
        /// apply.
        /// </summary>
        public static bool ForceShow;

        /// <summary>
        /// Assigned in Install. The HitAction handler and ComeToMe reach the component only through
        /// this field.
        /// </summary>
        private static Spectres _instance;
        private Mesh _mesh;
        private Material _template;

        // Cerveaux locaux : chacun a son objectif et son flottement propre.
        private readonly List<Brain> _brains = new List<Brain>();
        /// <summary>
        /// Ghost i mirrors slot i of SpectreState. The list can be longer than Count while removed
        /// ghosts are still fading out.
        /// </summary>
        private readonly List<Ghost> _ghosts = new List<Ghost>();
        /// <summary>
        /// Floored loot positions for the current map, rebuilt by Waypoints when _waypointMap
        /// differs or the list is empty.
        /// </summary>
        private readonly List<Vector3> _waypoints = new List<Vector3>();
        /// <summary>
        /// Host-side map from player index to the Time.time of that player's last hit. Touch uses
        /// it to enforce Plugin.Cooldown.
        /// </summary>
        private readonly Dictionary<int, float> _lastHit = new Dictionary<int, float>();
        private int _waypointMap = -1;

        /// <summary>
        /// Null when there is no carrier or it lacks the component; every caller checks for that.
        /// </summary>
        private static SpectreState State => ModNetworkHub.Carrier?.GetComponent<SpectreState>();

        /// <summary>
        /// Uses the network simulation clock when a runner exists, so deadlines stored by
        /// SetSlowUntil and the check in the movement rule read the same clock. Falls back to
        /// Time.time otherwise.
        /// </summary>
        private static float Now(SpectreState s) =>
            s && s.Runner != null ? s.Runner.SimulationTime : Time.time;

        public static void Install(GameObject host)
        {
            _instance = host.AddComponent<Spectres>();

            // The two extra arguments of the action are ignored. Only the victim is passed on to
            // OnHit.
            ActionRequests.Register(HitAction, (victim, _, __) => _instance?.OnHit(victim));
            // Runs for each movement context and scales speed while the stored deadline lies
            // ahead. For example, SlowPercent 40 multiplies speed by 0.6. SlowUntil returns 0 for
            // indices outside 0..11, so those players are never slowed.
            MovementRules.Before(MovementPriority, "Lycans Spectres", ctx =>
            {
                var state = State;
                if (state != null && state.Object != null && state.Object.IsValid && ctx.Player != null
                    && Now(state) < state.SlowUntil(ctx.Player.Index))
                    ctx.Speed *= 1f - Plugin.SlowPercent / 100f;
            });
        }

        /// <summary>
        /// Host-only steering state for one spectre. Pos, Yaw and Seed are copied into the network
        /// slot; Target and NextTarget (in Time.time seconds) stay local.
        /// </summary>
        private sealed class Brain
        {
            public Vector3 Pos, Target;
            public float Yaw, NextTarget;
            public int Seed;
        }

        // ---------- Décision (hôte) ----------

        /// <summary>Les spectres n'existent que pendant la brume spectrale ou la tempête maudite, ou s'ils sont forcés.</summary>
        private static bool Wanted()
        {
            if (!Plugin.Enabled) return false;
            // Only Play and Pregame count. In any other state Think trims every brain and Count
            // drops to 0, which makes every ghost fade out.
            if (GameManager.LocalGameState != GameState.EGameState.Play
                && GameManager.LocalGameState != GameState.EGameState.Pregame) return false;
            int weather = WeatherHooks.Current;
            return ForceShow || weather == SpectralMist || weather == CursedStorm;
        }

        private void Update()
        {
            var s = State;
            // Until the networked object is valid, nothing is simulated or drawn.
            if (s == null || s.Object == null || !s.Object.IsValid)
                return;

            if (s.Object.HasStateAuthority)
                Think(s);
            Show(s);
        }

        private void Think(SpectreState s)
        {
            // The clamp keeps the brain count within the slot capacity of SpectreState. Without
            // waypoints no spectre can be placed, so the count is forced to zero.
            int want = Wanted() ? Mathf.Clamp(Plugin.Count, 0, SpectreState.MaxSpectres) : 0;
            if (want > 0 && !Waypoints()) want = 0;

            // Range(1, int.MaxValue) never yields 0 or int.MinValue, so a new seed never equals
            // the unset Ghost seed.
            while (_brains.Count < want)
                _brains.Add(new Brain
                {
                    Seed = UnityEngine.Random.Range(1, int.MaxValue),
                    Pos = RandomWaypoint(),
                    Target = RandomWaypoint(),
                    Yaw = UnityEngine.Random.Range(0f, 360f)
                });
            // Trimming from the end keeps surviving brains in their slots with the same seeds, so
            // Show does not rebuild them.
            if (_brains.Count > want)
                _brains.RemoveRange(want, _brains.Count - want);

            // Local time drives retarget timers and hit cooldowns. Network time, now, is used only
            // for slow deadlines.
            float time = Time.time;
            float now = Now(s);
            // Touch runs only during Play, so Pregame spectres drift without affecting anyone.
            bool running = GameManager.LocalGameState == GameState.EGameState.Play;

            for (int i = 0; i < _brains.Count; i++)
            {
                var b = _brains[i];

                // Objectif : un loot, parfois un joueur, changé de temps en temps pour ne
                // pas rester planté sur place.
                if (time >= b.NextTarget || Flat(b.Pos, b.Target) < 1f)
                {
                    // A new target is picked every 10–22 s, or on arrival within 1 m horizontally.
                    // With a 35% chance it is a random live player within 30 m, floored to the
                    // ground. Otherwise, or when no player is near, it is a random loot.
                    b.NextTarget = time + UnityEngine.Random.Range(10f, 22f);
                    var near = UnityEngine.Random.value < 0.35f ? RandomPlayerNear(b.Pos, 30f) : null;
                    b.Target = near ? Floor(near.transform.position) : RandomWaypoint();
                }

                // Heading only, ignoring height. Below 0.1 m (squared 0.01) the yaw is left alone,
                // so LookRotation never gets a near-zero vector.
                var toward = b.Target - b.Pos;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f)
                {
                    float wanted = Quaternion.LookRotation(toward.normalized).eulerAngles.y;
                    // Turns at most 60 degrees per second. Since motion is always along the yaw,
                    // the spectre curves toward its target instead of snapping.
                    b.Yaw = Mathf.MoveTowardsAngle(b.Yaw, wanted, 60f * Time.deltaTime);
                }

                // Une lumière semble faire peur : quand on en approche, le spectre
                // bifurque, et s'il en est sous les pieds il choisit un nouvel objectif.
                var candle = CandleHooks.Nearest(b.Pos);
                // Near a candle the spectre turns away at 240 degrees per second and later moves
                // 2.2 times faster. If the candle lies on top of it, world forward is used as the
                // escape direction.
                if (candle != null)
                {
                    var away = b.Pos - candle.Value;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.01f)
                        away = Vector3.forward;
                    b.Yaw = Mathf.MoveTowardsAngle(b.Yaw,
                        Quaternion.LookRotation(away.normalized).eulerAngles.y, 240f * Time.deltaTime);
                    // A lit target is dropped: NextTarget 0 forces a new pick on the next frame.
                    if (CandleHooks.InLight(b.Target))
                        b.NextTarget = 0f;
                }

                // Plugin.Speed is in units per second along the current yaw. Height is eased
                // toward the target's height separately, at rate 1.5.
                b.Pos += Quaternion.Euler(0f, b.Yaw, 0f) * Vector3.forward
                    * Plugin.Speed * (candle != null ? 2.2f : 1f) * Time.deltaTime;
                b.Pos.y = Mathf.Lerp(b.Pos.y, b.Target.y, 1.5f * Time.deltaTime);

                // A spectre that is fleeing a light touches no one.
                if (running && candle == null)
                    Touch(s, b, now);

                // Cet emplacement peut abriter une autre graine qu'avant : l'affichage
                // reconstruit l'objet correspondant.
                s.Write(i, b.Pos, b.Yaw, b.Seed);
            }

            // Written only when it differs.
            if (s.Count != _brains.Count)
                s.Count = _brains.Count;
        }

        /// <summary>Un spectre touche le joueur qui le traverse : ralenti, Paranoïa et écholocation.</summary>
        private void Touch(SpectreState s, Brain b, float now)
        {
            // A player is hit when within HitRadius horizontally and inside the vertical window.
            // The cooldown is keyed by player index only, so overlapping spectres hit a player
            // once. For example, with Cooldown 3 and a hit at t=10, the next hit can come at t=13.
            PlayerRegistry.ForEach(p =>
            {
                if (p == null || p.IsDead) return;
                var at = p.transform.position;
                if (Flat(at, b.Pos) > HitRadius || at.y < b.Pos.y - 1.5f || at.y > b.Pos.y + 2.4f)
                    return;
                if (_lastHit.TryGetValue(p.Index, out float last) && Time.time - last < Plugin.Cooldown)
                    return;
                _lastHit[p.Index] = Time.time;

                // The deadline is on the network clock, so the movement rule compares it with Now
                // on whichever peer runs it.
                s.SetSlowUntil(p.Index, now + Plugin.SlowSeconds);
                GiveParanoia(p);
                if (Plugin.EchoSeconds > 0f)
                    CustomEffects.Apply("EcholocationEffect", p, Plugin.EchoSeconds);
                // Sent so the shriek and, for the victim, the screen tint happen through OnHit.
                ActionRequests.Broadcast(HitAction, p, 0, Vector3.zero);
                Achievements.ReportTo(p, "inc", "spectre_hits");
                Log.Info($"[Spectres] {p.PlayerData.Username} traverse un spectre : ralenti {Plugin.SlowSeconds} s, Paranoïa {Plugin.ParanoiaSeconds} s, écholocation {Plugin.EchoSeconds} s.");
            });
        }

        /// <summary>
        /// Takes the first registered ParanoiaEffect as a prototype and spawns a network copy of
        /// it. Duration and target are set in the pre-spawn callback, before the object goes live.
        /// If no prototype or runner exists, it logs a warning and applies nothing.
        /// </summary>
        private static void GiveParanoia(PlayerController player)
        {
            var proto = EffectManager.GetEffects()?.FirstOrDefault(e => e != null && e is ParanoiaEffect);
            if (proto == null || player.Runner == null)
            {
                Log.Warning("[Spectres] Effet Paranoïa introuvable.");
                return;
            }
            player.Runner.Spawn(proto, Vector3.zero, Quaternion.identity, null,
                (runner, no) =>
                {
                    var e = no.GetComponent<Effect>();
                    e.duration = Plugin.ParanoiaSeconds;
                    e.Init(player.Ref);
                });
        }

        /// <summary>Points de l'hôte : loots de la carte, qui existent chez tout le monde.</summary>
        private bool Waypoints()
        {
            // Map 0 is used when GameManager is not valid, and with 0 loot from every map is
            // accepted.
            int map = GameManager.Instance != null && GameManager.Instance.Object != null && GameManager.Instance.Object.IsValid
                ? GameManager.Instance.MapID : 0;
            if (map != _waypointMap || _waypoints.Count == 0)
            {
                _waypointMap = map;
                _waypoints.Clear();
                // Scans the scene only when rebuilding, not on every frame.
                foreach (var loot in FindObjectsOfType<Loot>())
                    if (loot != null && (map == 0 || loot.GetMapID() == map))
                        _waypoints.Add(Floor(loot.transform.position));
            }
            // False makes Think place no spectres.
            return _waypoints.Count > 0;
        }

        /// <summary>
        /// Think calls this only after Waypoints returned true; the zero vector covers an empty
        /// list.
        /// </summary>
        private Vector3 RandomWaypoint() =>
            _waypoints.Count > 0 ? _waypoints[UnityEngine.Random.Range(0, _waypoints.Count)] : Vector3.zero;

        /// <summary>
        /// Picks uniformly among live players strictly closer than max horizontally, or returns
        /// null.
        /// </summary>
        private static PlayerController RandomPlayerNear(Vector3 from, float max)
        {
            var players = new List<PlayerController>();
            PlayerRegistry.ForEach(p =>
            {
                if (p != null && !p.IsDead && Flat(p.transform.position, from) < max)
                    players.Add(p);
            });
            return players.Count > 0 ? players[UnityEngine.Random.Range(0, players.Count)] : null;
        }

        /// <summary>
        /// Colle la cible au sol : sinon un spectre qui choisit un loot posé sur une table
        /// continue sa route en l'air jusqu'au point d'arrivée.
        /// </summary>
        private static Vector3 Floor(Vector3 p)
        {
            // Casts 6 m downward from 0.3 above p, nearest hit first. It skips colliders belonging
            // to a loot or a player and returns the first other surface. If nothing qualifies, p
            // comes back unchanged.
            foreach (var hit in Physics.RaycastAll(p + Vector3.up * 0.3f, Vector3.down, 6f,
                         ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (!hit.collider.GetComponentInParent<Loot>()
                    && !hit.collider.GetComponentInParent<PlayerController>())
                    return hit.point;
            return p;
        }

        /// <summary>
        /// Horizontal distance; a and b are struct copies, so the callers' vectors keep their
        /// heights. Example: (0,5,0) and (3,0,4) give 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // ---------- Affichage (chaque client, synchronisé sur les brains) ----------

        private sealed class Ghost
        {
            public GameObject Go;
            public Transform Body;
            public Material Material;
            public Light Light;
            public AudioSource Whisper;
            /// <summary>
            /// int.MinValue never matches a host seed, so the first Show on a slot always calls
            /// Build.
            /// </summary>
            public int Seed = int.MinValue;
            public Vector3 Shown;
            /// <summary>
            /// Alpha is the 0–1 spawn/despawn fade, Bob a per-ghost phase offset, and Revealed the
            /// 0–1 light reveal.
            /// </summary>
            public float Yaw, Alpha, Bob, Revealed;
        }

        /// <summary>
        /// Prépare le maillage et le matériau fantomatique, une seule fois.
        /// </summary>
        private bool Prepare()
        {
            // When the mesh is missing, Show returns early and retries Prepare on later frames.
            _mesh = BatsMod.Models.Mesh("halloween_spectre");
            if (_mesh == null) return false;

            _template = new Material(BatsMod.Models.Material("halloween_spectre", 0.1f))
            {
                name = "halloween_spectre (ghost)"
            };
            // Switches the copied material to transparent rendering, with depth writes off and the
            // transparent queue and keyword, so the alpha of _BaseColor takes effect.
            _template.SetFloat("_Surface", 1f);
            _template.SetFloat("_Blend", 0f);
            _template.SetOverrideTag("RenderType", "Transparent");
            _template.SetInt("_SrcBlend", 5);
            _template.SetInt("_DstBlend", 10);
            _template.SetInt("_ZWrite", 0);
            _template.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _template.DisableKeyword("_ALPHATEST_ON");
            _template.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            _template.SetColor("_BaseColor", new Color(0.75f, 1f, 0.9f, 0.55f));
            _template.EnableKeyword("_EMISSION");
            _template.SetColor("_EmissionColor", new Color(0.35f, 0.75f, 0.6f) * 0.7f);
            return true;
        }

        private void Show(SpectreState s)
        {
            // Clamped so an out-of-range network count cannot index past the slots.
            int want = Mathf.Clamp(s.Count, 0, SpectreState.MaxSpectres);
            if (want > 0 && _mesh == null && !Prepare())
                return;
            // The list only grows here. Ghosts past the count stay in it to fade out.
            while (_ghosts.Count < want)
                _ghosts.Add(new Ghost());

            for (int i = 0; i < _ghosts.Count; i++)
            {
                var g = _ghosts[i];
                bool wanted = i < want;

                // A different seed means a new spectre in this slot, or first use. The old object
                // is destroyed at once and a new one is built at the networked position, starting
                // transparent.
                if (wanted && g.Seed != s.Seed(i))
                {
                    if (g.Go != null) Destroy(g.Go);
                    Build(g, s.Seed(i), s.Position(i));
                }
                // Skips ghosts whose object was already faded and destroyed.
                if (g.Go == null)
                    continue;

                // Fades at 0.6 per second, so a full fade in or out takes about 1.67 s.
                g.Alpha = Mathf.MoveTowards(g.Alpha, wanted ? 1f : 0f, Time.deltaTime * 0.6f);
                // Once invisible, the object is destroyed and the seed reset. If the slot is
                // reused, it is rebuilt even with the same seed.
                if (!wanted && g.Alpha <= 0f)
                {
                    Destroy(g.Go);
                    g.Go = null;
                    g.Seed = int.MinValue;
                    continue;
                }

                if (wanted)
                {
                    // A jump over 15 m snaps; otherwise exponential smoothing is independent of
                    // frame rate. At 60 fps, 1 − e^−0.1 ≈ 0.095 of the remaining gap is closed per
                    // frame for position, and yaw uses rate 4.
                    var target = s.Position(i);
                    // Un spectre qui saute loin est réapparu : on ne glisse pas
                    // à travers la carte en fondu.
                    g.Shown = Vector3.Distance(g.Shown, target) > 15f
                        ? target
                        : Vector3.Lerp(g.Shown, target, 1f - Mathf.Exp(-Time.deltaTime * 6f));
                    g.Yaw = Mathf.LerpAngle(g.Yaw, s.Yaw(i), 1f - Mathf.Exp(-Time.deltaTime * 4f));
                }

                // Removed ghosts keep their last Shown and Yaw while they fade.
                Animate(g);
            }

            // Cleared only when nothing is wanted and every object is gone, so fading ghosts keep
            // animating until they vanish.
            if (want == 0 && _ghosts.All(g => g.Go == null))
            {
                // On garde les objets tant que le fondu tourne.
                _ghosts.Clear();
            }
        }

        /// <summary>
        /// Construit un spectre traité en fantôme : vert spectral, semi-transparent et
        /// luisant, avec sa lueur, sa buée et son murmure.
        /// </summary>
        private void Build(Ghost g, int seed, Vector3 at)
        {
            g.Seed = seed;
            g.Shown = at;
            g.Alpha = 0f;
            // Phase in [0, 6.28) from the seed, for example seed 123456 gives 456/1000 × 6.28 ≈
            // 2.86. Ghosts therefore bob out of step.
            g.Bob = (seed % 1000) / 1000f * 6.28f;

            g.Go = new GameObject("Spectre");
            g.Body = new GameObject("Body").transform;
            g.Body.SetParent(g.Go.transform, false);
            g.Body.localScale = Vector3.one * Scale;

            g.Body.gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var render = g.Body.gameObject.AddComponent<MeshRenderer>();
            // Each ghost gets its own copy because Animate rewrites its colors every frame.
            g.Material = new Material(_template);
            render.sharedMaterial = g.Material;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Lueur propre : colore l'air autour du fantôme où qu'il aille.
            var glow = new GameObject("Glow");
            glow.transform.SetParent(g.Go.transform, false);
            // Point light 1.6 above the pivot with a 5 m range. Animate recolors it and scales its
            // intensity.
            glow.transform.localPosition = Vector3.up * 1.6f;
            g.Light = glow.AddComponent<Light>();
            g.Light.type = LightType.Point;
            g.Light.range = 5f;
            g.Light.color = new Color(0.55f, 1f, 0.8f);

            Mist(g.Go.transform);

            // Without this clip the ghost has no AudioSource, and Animate then skips the voice and
            // volume steps.
            var whisper = Clip("SPECTRE_WHISPER");
            if (whisper != null)
            {
                g.Whisper = g.Go.AddComponent<AudioSource>();
                g.Whisper.clip = whisper;
                g.Whisper.loop = true;
                g.Whisper.spatialBlend = 1f;
                g.Whisper.rolloffMode = AudioRolloffMode.Linear;
                g.Whisper.minDistance = 1.5f;
                g.Whisper.maxDistance = 14f;
                // Starts at one of 37 offsets along the clip, for example seed 100 → 26/37 ≈ 0.70
                // of its length, so ghosts do not whisper in unison.
                g.Whisper.time = (seed % 37) / 37f * whisper.length;
                g.Whisper.outputAudioMixerGroup = AudioManager.Instance != null
                    ? AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.MAP) : null;
                g.Whisper.Play();
            }
        }

        private void Animate(Ghost g)
        {
            float time = Time.time + g.Bob;
            // With probability deltaTime/18 per frame, a voice plays about once per 18 s on
            // average. It only happens once the ghost is more than half faded in.
            if (g.Whisper != null && g.Alpha > 0.5f && UnityEngine.Random.value < Time.deltaTime / 18f)
            {
                var cry = Clip("SPECTRE_VOICE");
                if (cry != null) g.Whisper.PlayOneShot(cry, 0.8f);
            }

            // Flotte, tangue et se gonfle/dégonfle légèrement : rien n'est fixe.
            g.Go.transform.position = g.Shown + Vector3.up
                * (Lift + Mathf.Sin(time * 1.3f) * 0.15f);
            // Pitch 8±3, yaw wobble ±6 and roll ±4 degrees, all offset by Bob.
            g.Go.transform.rotation = Quaternion.Euler(
                8f + Mathf.Sin(time * 0.9f) * 3f,
                g.Yaw + Mathf.Sin(time * 0.6f) * 6f,
                Mathf.Sin(time * 1.1f) * 4f);
            // Breathes up to 3% in width and 4% in height; depth stays fixed.
            g.Body.localScale = new Vector3(
                Scale * (1f + Mathf.Sin(time * 2.1f) * 0.03f),
                Scale * (1f + Mathf.Sin(time * 1.7f) * 0.04f),
                Scale);

            // Flicker factor between about 0.75 and 1 from Perlin noise, seeded per ghost by Bob.
            var pulse = 0.75f + 0.25f * Mathf.PerlinNoise(time * 3f, g.Bob);

            // Sous une lumière, le spectre se révèle peu à peu.
            g.Revealed = Mathf.MoveTowards(g.Revealed,
                CandleHooks.InLight(g.Shown) ? 1f : 0f, Time.deltaTime * 2f);

            // Vert menthe dans le noir ; révélé, il devient violacé et plus opaque.
            var tint = Color.Lerp(new Color(0.75f, 1f, 0.9f), new Color(0.85f, 0.6f, 1f), g.Revealed);
            // Final alpha is fade × Alpha × pulse. For example, an unrevealed, fully faded-in
            // ghost with pulse 0.8 gets 0.55 × 1 × 0.8 = 0.44. Revealed moves at 2 per second, so
            // a full reveal takes 0.5 s.
            var fade = Mathf.Lerp(0.55f, 0.9f, g.Revealed);
            tint.a = fade * g.Alpha * pulse;
            g.Material.SetColor("_BaseColor", tint);
            g.Material.SetColor("_EmissionColor",
                Color.Lerp(new Color(0.35f, 0.75f, 0.6f) * 0.7f,
                    new Color(0.7f, 0.3f, 1f) * 1.8f, g.Revealed) * (g.Alpha * pulse));

            g.Light.color = Color.Lerp(new Color(0.55f, 1f, 0.8f), new Color(0.75f, 0.4f, 1f), g.Revealed);
            // Light and whisper volume follow Alpha, so sound and glow fade with the body.
            g.Light.intensity = Mathf.Lerp(1.1f, 2.2f, g.Revealed) * g.Alpha * pulse;
            if (g.Whisper != null)
                g.Whisper.volume = 0.5f * g.Alpha;
        }

        /// <summary>
        /// Un peu de buée qui s'échappe du fantôme, simulée en espace monde pour traîner
        /// derrière lui quand il bouge.
        /// </summary>
        private static void Mist(Transform parent)
        {
            // Mist sits 0.6 above the pivot. World simulation leaves puffs where they were
            // emitted, so they trail behind a moving ghost.
            var fx = new GameObject("Mist");
            fx.transform.SetParent(parent, false);
            fx.transform.localPosition = Vector3.up * 0.6f;

            var ps = fx.AddComponent<ParticleSystem>();
            // Stopped and cleared first so the settings below apply before any particle is
            // emitted; Play at the end starts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            main.startSpeed = 0.15f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            main.startColor = new Color(0.7f, 0.95f, 0.85f, 0.25f);
            var em = ps.emission;
            // At 12 per second with 1.5–3 s lifetimes, about 18 to 36 puffs are alive at once.
            em.rateOverTime = 12f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.4f;

            // Chaque bouffée apparaît en fondu puis s'estompe.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // White throughout; alpha rises from 0 to 1 at 20% of life and falls back to 0 at
            // death.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var renderer = fx.GetComponent<ParticleSystemRenderer>();
            // Each mist gets its own material but all share the one cached SoftDot texture.
            renderer.material = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = SoftDot(),
                renderQueue = 3100
            };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }

        private static Texture2D _dot;
        /// <summary>
        /// Built once and cached. Each pixel's distance d from the centre is scaled to 1 at the
        /// edge midpoints, and alpha is (1−d)² clamped at 0. A centre pixel gets d ≈ 0.044 and
        /// alpha ≈ 0.91; corners get 0.
        /// </summary>
        private static Texture2D SoftDot()
        {
            if (_dot) return _dot;
            _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float d = new Vector2((x + .5f) / 32f * 2f - 1f, (y + .5f) / 32f * 2f - 1f).magnitude;
                    float a = Mathf.Clamp01(1f - d);
                    _dot.SetPixel(x, y, new Color(1, 1, 1, a * a));
                }
            _dot.Apply();
            return _dot;
        }

        /// <summary>
        /// Returns null when AudioManager, its sound bank, the dictionary or the key is missing.
        /// </summary>
        private static AudioClip Clip(string key)
        {
            var bank = AudioManager.Instance != null ? AudioManager.Instance.soundBank : null;
            return bank != null && bank.dictionary != null && bank.dictionary.TryGetValue(key, out var clip)
                ? clip : null;
        }

        // ---------- Son et effet local ----------

        private float _chillUntil;

        /// <summary>
        /// Le cri joue spatialement. Le voile givré ne s'affiche que chez le joueur touché,
        /// et seulement dans son propre rendu : c'est un effet d'écran, pas un état de
        /// partie synchronisé.
        /// </summary>
        private void OnHit(PlayerController victim)
        {
            // Runs wherever the HitAction handler fires. The two shrieks are picked 50/50.
            if (victim == null)
                return;
            var shriek = UnityEngine.Random.value < 0.5f ? "SPECTRE_SHRIEK" : "SPECTRE_SHRIEK2";
            // The victim hears a non-spatial shriek and gets the 1.4 s tint. Other peers hear it
            // positioned 1.5 above the victim.
            if (victim == PlayerController.Local)
            {
                AudioManager.Play(shriek, AudioManager.MixerTarget.MAP, 0.9f);
                _chillUntil = Time.time + 1.4f;
            }
            else
            {
                AudioManager.PlayPosition(shriek, victim.transform.position + Vector3.up * 1.5f,
                    AudioManager.MixerTarget.MAP, 20f, 0.7f);
            }
        }

        private void OnGUI()
        {
            // Alpha decays linearly over 1.4 s, times a 0.35±0.15 flicker. For example, with 0.7 s
            // left it lies between 0.1 and 0.25. GUI.color is reset afterwards so later GUI
            // drawing is not tinted.
            float life = _chillUntil - Time.time;
            if (life <= 0f)
                return;
            float a = Mathf.Clamp01(life / 1.4f) * (0.35f + 0.15f * Mathf.Sin(Time.time * 18f));
            GUI.color = new Color(0.6f, 0.95f, 0.85f, a);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        // ---------- Essais ----------

        /// <summary>
        /// Amène le premier spectre devant le joueur local, tourné vers lui, pour les essais.
        /// </summary>
        public static void ComeToMe()
        {
            // Brains exist only where Think runs, so on a peer without state authority this
            // returns without effect.
            var player = PlayerController.Local;
            if (_instance == null || _instance._brains.Count == 0 || player == null)
                return;
            var b = _instance._brains[0];
            // Places the spectre 6 m ahead with a target 4 m behind the player, facing them, so it
            // crosses through them. NextTarget 12 s out keeps this course from being replaced
            // right away.
            b.Pos = Floor(player.transform.position + player.transform.forward * 6f);
            b.Target = Floor(player.transform.position - player.transform.forward * 4f);
            b.Yaw = Quaternion.LookRotation(-player.transform.forward).eulerAngles.y;
            b.NextTarget = Time.time + 12f;
        }
    }
}
