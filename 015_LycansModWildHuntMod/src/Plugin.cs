/*
 * Runs a "wild hunt" night event: on the host, a night change may schedule it, Update moves a
 * shared HuntState through the phases Idle, Warning, Riding, then Leaving or Ferry, and back to
 * Idle, and static properties let every client read those phases for visuals and rules. While
 * riding, Think picks prey every 0.4 s, Steer moves the pack's head toward the entry point, the
 * prey or a wander spot, and Trample knocks down, stuns and tires anyone under the column. A
 * player who holds the key near the ferryman and then boards is teleported aboard, the pack
 * leaves, and that player is killed when the crossing ends. Host-only static fields keep the
 * steering memory, schedule and cooldowns, while the networked HuntState carries everything
 * clients need.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.WildHuntMod
{
    /// <summary>La Chasse sauvage : certaines nuits, une meute fantomatique descend
    /// du ciel sur le village. Elle rôde puis traque qui est à découvert (sous un toit
    /// on ne la craint pas). Qui est rattrapé est renversé : projeté, étourdi,
    /// essoufflé. Au bout d'un ponton, un passeur attend : qui monte avec lui paie
    /// le passage de sa vie, et la meute s'en retourne.</summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.wild-hunt";
        public const string Name = "Lycans Wild Hunt";
        public const string Version = "1.0.2";
        /// <summary>Couche Lycans Dev Mode : "test" pendant la phase bêta.</summary>
        public const string Status = "test";
        /// <summary>
        /// Priorities passed to the light, movement and interaction rule registries, so this mod's
        /// hooks are ordered against other mods' hooks.
        /// </summary>
        const int NightPriority = 27;
        const int CanMovePriority = 8;
        const int InteractPriority = 34;

        /// <summary>
        /// Action names sent through ActionRequests: the hit is broadcast to the victim, while
        /// sacrifice and hold are requests that the host handles.
        /// </summary>
        const string HitAction = "wildhunt.hit";
        const string SacrificeAction = "wildhunt.sacrifice";
        const string HoldAction = "wildhunt.hold";

        static ConfigEntry<bool> _enabled, _onlyHalloween;
        static ConfigEntry<int> _chance, _stamina, _duration;
        static ConfigEntry<float> _stun;
        static ConfigEntry<KeyCode> _ferryKey;

        /// <summary>Touche pour embarquer sur le bateau du passeur (se sacrifier).</summary>
        internal static KeyCode FerryKey { get { return _ferryKey.Value; } }

        public const float FerrySeconds = 17.5f; // la traversée
        public const float Cold = -10f;          // froid d'un coup tant qu'elle est là
        public const float FerryReach = 4f;
        public const float CineSeconds = 12f;
        public const float ShelterSeconds = 8f;
        public const float WarnSeconds = 20f;    // du cor à la chevauchée
        public const float LeaveSeconds = 3.5f;  // la remontée au ciel

        /// <summary>
        /// Null when the network carrier does not exist yet or has no HuntState component, so
        /// callers always pass the result through Valid.
        /// </summary>
        internal static HuntState State { get { return ModNetworkHub.Carrier?.GetComponent<HuntState>(); } }

        /// <summary>Temps du réseau (s). Même axe global que Runner.SimulationTime,
        /// sinon le temps local.</summary>
        internal static float Now(HuntState s)
        {
            // Phase timestamps (RideAt, EndAt, LeaveAt, FerryAt) are written with this clock on
            // the host and read with it on clients, so both sides measure elapsed time on the same
            // axis; _scheduled, HoldingUntil and the wander timer use Time.time instead.
            if (s != null && s.Runner != null) return (float)s.Runner.SimulationTime;
            return Time.time;
        }

        /// <summary>
        /// Steering memory below lives only on the host and is not networked; it persists between
        /// hunts and is reset piecemeal by Begin, Steer and Trample.
        /// </summary>
        static bool _entry;                    // descente droit sur le village
        static Vector3 _wander;                // destination qui rôde actuelle
        static Vector3 _preyLast, _preyVel;    // vitesse de la proie
        /// <summary>
        /// Index of the player whose velocity _preyVel currently measures; -1 before any chase, and
        /// a change of target restarts the measurement.
        /// </summary>
        static int _preyTracked = -1;
        static float _wanderUntil, _nextThink;
        const float RoamSpeed = 9f, EntrySpeed = 18f, ChaseSpeed = 13.5f;
        const float TurnRate = 110f;          // la tête du convoi ne virevolte pas
        const float SightRange = 70f;          // le meneur traque qui est dans ce rayon
        const float HitRadius = 3.6f;         // la colonne touche qui passe dessous
        const float PackDepth = 10f;           // longueur de la colonne
        const float HitCooldown = 8f;          // délai par joueur
        const float FlyHeight = 1.2f;          // le poitrail ne frôle pas le sol

        /// <summary>Heure prévue du passage de cette nuit (-1 : aucun).</summary>
        static float _scheduled = -1f;
        /// <summary>Prochain coup possible, par joueur.</summary>
        static readonly Dictionary<int, float> NextHit = new Dictionary<int, float>();

        /// <summary>La proie qui vient d'être renversée, ignorée un moment.</summary>
        static int _ignored = -1;
        /// <summary>
        /// Think skips _ignored until this network time; Trample sets it to the hit time plus
        /// HitCooldown.
        /// </summary>
        static float _ignoreUntil;

        /// <summary>Qui maintient la touche près du passeur (~0,8 s par signal).</summary>
        static readonly Dictionary<int, float> HoldingUntil = new Dictionary<int, float>();

        /// <summary>
        /// Filled by Begin from the current map's loot positions; Steer draws wander destinations
        /// from it, or from a random offset when it is empty.
        /// </summary>
        static List<Vector3> _spots = new List<Vector3>(); // lieux où rôder (loots de la carte)

        static bool Valid(HuntState s)
        {
            // A HuntState whose network object is not valid is treated as absent, so properties
            // then fall back to Idle, -1 or zero.
            return s != null && s.Object != null && s.Object.IsValid;
        }

        void Awake()
        {
            Log.Use(Logger);
            // When the dev-mode guard refuses, Awake returns before binding config, so no hook is
            // registered and Update returns early because no HuntState was registered either.
            if (!DevMode.Guard(this, Name, Status)) return;

            _enabled = Config.Bind("Général", "Active", true, "La Chasse sauvage peut passer certaines nuits (réglages de l'hôte).");
            _onlyHalloween = Config.Bind("Général", "SeulementHalloween", true, "Seulement pendant la saison Halloween (mod Lycans Halloween).");
            _chance = Config.Bind("Général", "ChanceParNuit", 35, "Chance (%) qu'elle passe une nuit donnée.");
            _duration = Config.Bind("Général", "DureeSecondes", 75, "Combien de temps la meute rôde dans le village.");
            _stun = Config.Bind("Général", "EtourdiSecondes", 2.5f, "Durée de l'étourdissement de qui est renversé.");
            _stamina = Config.Bind("Général", "EndurancePerdue", 15, "Endurance perdue par qui est renversé (% du maximum).");
            _ferryKey = Config.Bind("Général", "TouchePasseur", KeyCode.F, "Touche à maintenir près du passeur pour payer le passage (se sacrifier).");

            ModRegistry.Register(Guid, "world:wild-hunt");
            // The enable toggle, chance, duration and Halloween-only setting are exposed in the
            // shared config panel; stun, stamina and key stay in the config file only.
            ModConfigRegistry.RegisterMod(Name,
                () => _enabled.Value, v => { _enabled.Value = v; })
                .Chapter("world", "Certaines nuits, la Chasse sauvage rôde dans le village et traque qui est à découvert.")
                .Wiki("<b>Monde</b> · pack <b>Halloween</b>\n"
                    + "Certaines nuits d'Halloween, le <b>cor</b> sonne : une faille s'ouvre dans le ciel et la <b>Chasse sauvage</b> en jaillit. Vous avez quelques secondes pour vous abriter…\n"
                    + "• La meute <b>rôde</b> dans le village plus d'une minute et <b>traque</b> qui est à découvert : quand elle hurle, c'est qu'elle a choisi sa proie.\n"
                    + "• Qui est rattrapé est <b>renversé</b> : projeté, étourdi et essoufflé.\n"
                    + "• <b>Sous un toit</b>, on ne risque rien. Elle tourne mal : un pas de côté au dernier moment peut suffire.\n"
                    + "• Le froid tombe d'un coup : <b>-10 °C</b>.\n"
                    + "• Au bout d'un <b>ponton</b>, un <b>passeur</b> attend dans sa barque : qui monte avec lui paie le passage de sa vie… et la Chasse s'en retourne.", null, null, null, null, null)
                .AddInt("Chance par nuit (%)", () => _chance.Value, v => { _chance.Value = v; }, 0, 100)
                .AddInt("Durée (s)", () => _duration.Value, v => { _duration.Value = v; }, 20, 240)
                .AddBool("Seulement pendant Halloween", () => _onlyHalloween.Value, v => { _onlyHalloween.Value = v; });
            ModConfigPanel.EnsureInstalled();
            ModNetworkHub.Register<HuntState>();
            // Other events see this one as busy in every phase except Idle, including Leaving and
            // Ferry.
            EventLock.Publish("wild-hunt", () => Phase != HuntState.Idle);
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);

            Hunt.Install(gameObject);
            HuntCinematic.Install(gameObject);

            LightingRules.OnNightChanged(NightPriority, Name, ctx =>
            {
                // Only the server schedules; every night change first clears any pending schedule,
                // so a hunt that has not started by dawn is dropped.
                if (!ctx.IsServer) return;
                _scheduled = -1f;
                if (!ctx.IsNightTime || !Allowed()) return;
                // Rolls against the percentage: with 35, a value below 0.35 schedules the hunt, so
                // 0 never and 100 always.
                if (Random.value * 100f >= _chance.Value) return;
                // The horn sounds between 20 and 60 s of local time after nightfall, and riding
                // begins WarnSeconds after that.
                _scheduled = Time.time + Random.Range(WarnSeconds, 60f);
                Log.Info("[WildHunt] La Chasse sauvage passera cette nuit (dans "
                    + (_scheduled - Time.time).ToString("0") + " s).");
            });

            // Personne ne bouge pendant la cinématique ni la traversée ; qui est
            // renversé reste sur place le temps de son étourdissement.
            CanMoveRules.Decide(CanMovePriority, Name, p =>
            {
                HuntState s = State;
                if (!Valid(s) || p == null) return CanMoveDecision.NoOpinion;
                // Stun is checked per player against network time, so a knocked-down player is
                // frozen only until their StunUntil passes.
                if (InCinematic || s.Phase == HuntState.Ferry || Now(s) < s.StunUntil(p.Index))
                    return CanMoveDecision.Deny;
                return CanMoveDecision.NoOpinion;
            });

            // Pas d'interaction pendant la cinématique ni la traversée.
            InteractRules.Before(InteractPriority, Name, ctx =>
            {
                if (InCinematic || Phase == HuntState.Ferry) ctx.Handled = true;
            });

            // L'effet chez qui est renversé.
            ActionRequests.Register(HitAction, (victim, actor, target) => Hunt.OnHit(victim));
            // Le sacrifice, décidé par l'hôte.
            ActionRequests.Register(SacrificeAction, (player, actor, dir) => ServerSacrifice(player));
            // Host only: a holding signal counts for 0.8 s and only within 5 m flat of the
            // ferryman, so the client must keep sending it while the key is held to stay immune.
            ActionRequests.Register(HoldAction, (player, actor, dir) =>
            {
                HuntState s = State;
                if (Valid(s) && s.Object.HasStateAuthority && player != null && s.FerryOn
                    && Flat(player.transform.position - s.FerryPos) <= 5f)
                    HoldingUntil[player.Index] = Time.time + 0.8f;
            });

            Ferry.Install(gameObject);
            Pontoons.Load();

            // Temperature is forced to Cold only while warning or riding; NaN is returned in any
            // other phase.
            WeatherHooks.OverrideTemperature(
                () => Phase == HuntState.Warning || Phase == HuntState.Riding ? Cold : float.NaN);

            AdminCommands.Register("Chasse sauvage", "Noter un ponton ici (regard vers l'eau)", Pontoons.RecordHere);
            // Withdrawing the ferryman only applies while riding, so an ongoing crossing is never
            // cancelled this way.
            AdminCommands.Register("Chasse sauvage", "Retirer le passeur (cette chasse)", () =>
            {
                HuntState s = State;
                if (Valid(s) && s.Object.HasStateAuthority && s.Phase == HuntState.Riding && s.FerryOn)
                {
                    s.FerryOn = false;
                    Log.Info("[WildHunt] Passeur retiré par l'hôte.");
                }
            });
            AdminCommands.Register("Chasse sauvage", "Supprimer le ponton le plus proche", () =>
            {
                Vector3? removed = Pontoons.RemoveNearest();
                HuntState s = State;
                // The active ferryman is withdrawn only if the removed pontoon lies within 1.5 m
                // of his position, so removing some other pontoon leaves the current hunt
                // unchanged.
                if (removed.HasValue && Valid(s) && s.Object.HasStateAuthority && s.FerryOn && s.Phase == HuntState.Riding
                    && Vector3.Distance(s.FerryPos, removed.Value) < 1.5f)
                    s.FerryOn = false;
            });
            // Test command: places the ferryman at the admin's feet, facing the camera's yaw, or
            // the body's yaw when there is no camera; PlaceFerry keeps this position because
            // FerryOn is already true.
            AdminCommands.Register("Chasse sauvage", "Passeur à mes pieds (test)", () =>
            {
                HuntState s = State;
                PlayerController me = PlayerController.Local;
                if (!Valid(s) || !s.Object.HasStateAuthority || me == null) return;
                s.FerryPos = me.transform.position;
                Camera cam = me.LocalCameraHandler != null ? me.LocalCameraHandler.LocalCamera : null;
                s.FerryYaw = cam != null ? cam.transform.eulerAngles.y : me.transform.eulerAngles.y;
                s.FerryOn = true;
            });
            // Forces the setting on and schedules the hunt for now; Update still waits for Idle,
            // Play state and no other active event.
            AdminCommands.Register("Chasse sauvage", "La déclencher maintenant", () => { _enabled.Value = true; _scheduled = Time.time; });
            AdminCommands.Register("Chasse sauvage", "La renvoyer au ciel", () =>
            {
                HuntState s = State;
                // Setting EndAt to now makes the next Update switch to Leaving.
                if (Valid(s) && s.Object.HasStateAuthority && s.Phase == HuntState.Riding) s.EndAt = Now(s);
            });

            Logger.LogInfo(Name + " " + Version + " chargé (actif=" + _enabled.Value + ").");
        }

        static bool Allowed()
        {
            // With the Halloween-only option off, the season is ignored; otherwise the current
            // season must be Halloween.
            return _enabled.Value
                && (!_onlyHalloween.Value || SeasonHooks.Current == SeasonHooks.Halloween);
        }

        /// <summary>Un toit au-dessus : sous la couverture, on n'est pas vu.</summary>
        internal static bool Sheltered(Vector3 feet)
        {
            // Any non-trigger collider between 2 m and 17 m above the feet counts as a roof;
            // starting 2 m up keeps the player's own body out of the cast.
            return Physics.Raycast(feet + Vector3.up * 2f, Vector3.up, 15f, ~0,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>Hauteur du sol sous un point ; sans sol trouvé, la hauteur par défaut.</summary>
        internal static float GroundY(Vector3 p, float fallback)
        {
            RaycastHit hit;
            // Casts from 40 m above the point for 90 m, so ground from 40 m above to 50 m below
            // the point is found; otherwise the fallback is returned.
            if (!Physics.Raycast(new Vector3(p.x, p.y + 40f, p.z), Vector3.down, out hit, 90f,
                ~0, QueryTriggerInteraction.Ignore)) return fallback;
            return hit.point.y;
        }

        void Update()
        {
            HuntState s = State;
            // The state machine runs only where the HuntState has state authority; clients just
            // read the networked fields.
            if (!Valid(s) || !s.Object.HasStateAuthority) return;

            bool play = GameManager.LocalGameState == GameState.EGameState.Play;
            float now = Now(s);

            // _scheduled is -1 when nothing is pending; the hunt starts only in Idle, during Play,
            // once the local time is reached.
            if (s.Phase == HuntState.Idle && _scheduled > 0f && Time.time >= _scheduled && play)
            {
                // Un autre événement est déjà en cours : plus tard.
                string other = EventLock.OtherActive("wild-hunt");
                if (other != null)
                {
                    // Another event is active, so the start is retried every 15 s as long as the
                    // night lasts.
                    _scheduled = Time.time + 15f;
                    Log.Info("[WildHunt] En attente : " + other + " est déjà là.");
                }
                else { _scheduled = -1f; Begin(s, now); }
            }
            // Leaving the Play state at any point resets the hunt to Idle at once, dropping
            // target, ferryman and sacrificer without killing anyone.
            if (s.Phase != HuntState.Idle && !play)
            {
                s.Phase = HuntState.Idle;
                s.Target = -1;
                s.FerryOn = false;
                s.Sacrificer = -1;
                return;
            }
            // During the crossing the pack does not move or hit; after FerrySeconds, EndFerry
            // kills the sacrificer and returns to Idle.
            if (s.Phase == HuntState.Ferry)
            {
                if (now >= s.FerryAt + FerrySeconds) EndFerry(s);
                return;
            }
            if (s.Phase == HuntState.Warning && now >= s.RideAt)
            {
                s.Phase = HuntState.Riding;
                // The configured duration is clamped to 20 to 240 s, matching the panel range,
                // even if the file holds another value.
                s.EndAt = now + Mathf.Clamp(_duration.Value, 20, 240);
                // Riding starts with the straight descent onto the village, and the ferryman is
                // placed at the same moment.
                _entry = true;
                PlaceFerry(s);
            }
            if (s.Phase == HuntState.Riding)
            {
                if (now >= s.EndAt)
                {
                    s.Phase = HuntState.Leaving;
                    s.LeaveAt = now;
                    s.Target = -1;
                    s.FerryOn = false;
                    Log.Info("[WildHunt] La Chasse sauvage remonte au ciel.");
                    return;
                }
                // Order matters: Think may change the target, Steer moves toward it, then Trample
                // tests the new head position.
                Think(s, now);
                Steer(s, Time.deltaTime);
                Trample(s, now);
            }
            // Leaving lasts LeaveSeconds, matching the climb back to the sky, before the state
            // returns to Idle.
            if (s.Phase == HuntState.Leaving && now >= s.LeaveAt + LeaveSeconds) s.Phase = HuntState.Idle;
        }

        // La meute arrive de loin, d'une direction au hasard, droit sur le centre des loots.
        static void Begin(HuntState s, float now)
        {
            int map = GameManager.Instance.MapID;
            // Only loot on the current map counts; with none, the hunt cannot start and the phase
            // stays Idle.
            _spots = FindObjectsOfType<Loot>()
                .Where(l => l != null && l.GetMapID() == map)
                .Select(l => l.transform.position)
                .ToList();
            if (_spots.Count == 0) return;

            Vector3 center = Vector3.zero;
            foreach (Vector3 v in _spots) center += v;
            center /= _spots.Count;
            // A random horizontal direction: the pack starts 70 m before the loot centroid and
            // aims 25 m past it, a straight line of 95 m that takes about 5 s at EntrySpeed.
            Vector3 dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            s.From = center - dir * 70f;
            s.To = center + dir * 25f;
            // The start height follows the ground under From, with From's own height as fallback,
            // plus FlyHeight.
            s.PackPos = new Vector3(s.From.x, GroundY(s.From, s.From.y) + FlyHeight, s.From.z);
            s.Yaw = Quaternion.LookRotation(dir).eulerAngles.y;
            s.Target = -1;
            // The seed is shared so every client can derive the same pack-dependent variations; it
            // starts from 1 so it is never zero.
            s.Seed = Random.Range(1, int.MaxValue);
            s.RideAt = now + WarnSeconds;
            s.Phase = HuntState.Warning;
            // Per-player cooldowns and the ignored prey from a previous hunt are cleared so they
            // cannot carry over.
            NextHit.Clear(); _ignored = -1;
            Log.Info("[WildHunt] Le cor sonne : la Chasse sauvage arrive.");
        }

        // Le cerveau de la meute, au serveur seulement.
        static void Think(HuntState s, float now)
        {
            // Re-evaluates at most every 0.4 s of network time; Trample pushes this back 1.5 s
            // after hitting the prey.
            if (now < _nextThink) return;
            _nextThink = now + 0.4f;
            Vector3 pack = s.PackPos;

            // The current prey is kept while alive, uncovered, not immune and within 91 m, wider
            // than the 70 m used to pick a new one, so prey at the edge is not dropped and retaken
            // every evaluation.
            PlayerController kept = s.Target >= 0
                ? PlayerLookup.ByIndex(s.Target)
                : null;
            if (kept != null && !kept.IsDead && !Sheltered(kept.transform.position)
                && !Immune(kept)
                && Vector3.Distance(kept.transform.position, pack) < SightRange + 21f)
                return; // la proie actuelle reste en vue
            // During the entry descent nobody is hunted.
            if (_entry) { s.Target = -1; return; }

            PlayerController best = null;
            float bestD = SightRange;
            // Picks the nearest eligible player strictly within 70 m; the prey just knocked down
            // is skipped until _ignoreUntil.
            PlayerRegistry.ForEach(delegate (PlayerController q)
            {
                if (q == null || q.IsDead) return;
                if (q.Index == _ignored && now < _ignoreUntil) return;
                if (Sheltered(q.transform.position) || Immune(q)) return;
                float d = Vector3.Distance(q.transform.position, pack);
                if (d < bestD) { bestD = d; best = q; }
            });
            int newTarget = best != null ? best.Index : -1;
            // Logs only when a new player is picked; losing all prey sets -1 silently.
            if (newTarget != s.Target && best != null)
                Log.Info("[WildHunt] La meute traque " + best.PlayerData.Username + ".");
            s.Target = newTarget;
        }

        // Le déplacement de la meute. La vitesse de la proie se mesure d'une image
        // à l'autre, lissée, pour viser un peu devant elle.
        static void Steer(HuntState s, float dt)
        {
            Vector3 head = s.PackPos;
            PlayerController target = s.Target >= 0
                ? PlayerLookup.ByIndex(s.Target)
                : null;
            if (target != null)
            {
                Vector3 now = target.transform.position;
                // On a new prey, velocity is restarted from zero at the current position, so the
                // first frame does not measure the jump from the previous prey.
                if (_preyTracked != target.Index)
                {
                    _preyTracked = target.Index;
                    _preyLast = now;
                    _preyVel = Vector3.zero;
                }
                if (dt > 0f)
                    _preyVel = Vector3.Lerp(_preyVel, (now - _preyLast) / dt,
                        Mathf.Clamp01(dt * 4f));
                _preyLast = now;
            }

            // Intention : l'entrée droit sur le village, ensuite une proie, sinon rôder.
            Vector3 aim;
            float speed;
            if (_entry)
            {
                aim = s.To;
                speed = EntrySpeed;
                // The entry ends once the head is within 6 m flat of To; from then on Steer chases
                // or wanders.
                if (Flat(s.To - head) < 6f) _entry = false;
            }
            else if (target != null)
            {
                // anticipe où elle va, au plus 1,2 s devant.
                float ahead = Mathf.Clamp(
                    Vector3.Distance(head, target.transform.position) / ChaseSpeed,
                    0f, 1.2f);
                aim = target.transform.position + _preyVel * ahead;
                speed = ChaseSpeed;
            }
            else if (Time.time >= _wanderUntil || Flat(_wander - head) < 8f)
            {
                _wander = _spots.Count > 0
                    ? _spots[Random.Range(0, _spots.Count)]
                    : head + Random.insideUnitSphere * 30f;
                _wanderUntil = Time.time + 12f;
                aim = _wander;
                speed = RoamSpeed;
            }
            else
            {
                aim = _wander;
                speed = RoamSpeed;
            }

            Vector3 dir = aim - head;
            dir.y = 0f;
            float yaw = s.Yaw;
            // Below about 0.7 m of horizontal distance the heading is kept, avoiding a jitter
            // around the aim point.
            if (dir.sqrMagnitude > 0.5f)
            {
                float wish = Quaternion.LookRotation(dir.normalized).eulerAngles.y;
                // Turn rates: 110°/s when chasing, 66°/s when roaming, 33°/s during the entry; the
                // pack always advances along its current heading, so a sharp sidestep can leave it
                // overshooting.
                float rate = TurnRate * (_entry ? 0.3f // la descente tourne peu
                    : target != null ? 1f : 0.6f);
                yaw = Mathf.MoveTowardsAngle(yaw, wish, rate * dt);
            }
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            head += fwd * speed * dt;

            // Le vol suit le relief : le poitrail ne frôle pas le sol.
            float ground = GroundY(head, head.y - FlyHeight) + FlyHeight;
            head.y = Mathf.Lerp(head.y, ground, Mathf.Clamp01(dt * 5f));

            s.PackPos = head;
            s.Yaw = yaw;
        }

        /// <summary>
        /// Horizontal distance only; height is ignored.
        /// </summary>
        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>Qui maintient la touche près du passeur n'est ni traqué ni renversé.</summary>
        static bool Immune(PlayerController p)
        {
            float until;
            // Depends on the host's Time.time, as HoldingUntil is written with it in the hold
            // handler.
            return HoldingUntil.TryGetValue(p.Index, out until) && Time.time < until;
        }

        // Tout ce qui est sur le chemin de la colonne, de la tête à la queue.
        static void Trample(HuntState s, float now)
        {
            Vector3 head = s.PackPos;
            Vector3 fwd = Quaternion.Euler(0f, s.Yaw, 0f) * Vector3.forward;
            // Right vector of the column; a point with a positive dot product against it is on the
            // pack's right side.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 tail = head - fwd * PackDepth;

            PlayerRegistry.ForEach(delegate (PlayerController p)
            {
                float tm;
                // Each player can be hit at most once every 8 s of network time.
                if (p == null || p.IsDead || (NextHit.TryGetValue(p.Index, out tm) && now < tm)) return;
                Vector3 v = p.transform.position;
                // The vertical test is done before the flattened segment distance, which ignores
                // height.
                if (Mathf.Abs(v.y - head.y) > 4.5f) return; // un étage au-dessus, c'est calme
                // The column is a 10 m segment from head to tail with a 3.6 m flat radius: a
                // player 2 m beside the head or just behind it is hit, one 4 m to the side is not.
                if (DistanceToSegment(v, head, tail) > HitRadius) return;
                // The cooldown is written only after these checks, so a sheltered or immune player
                // is tested again on the next frame.
                if (Sheltered(v) || Immune(p)) return;

                NextHit[p.Index] = now + HitCooldown;
                // Hitting the current prey frees it for 8 s and delays the next Think by 1.5 s, so
                // the pack runs on before choosing again.
                if (s.Target == p.Index)
                {
                    // la proie renversée est lâchée un moment.
                    _ignored = p.Index; _ignoreUntil = now + HitCooldown;
                    s.Target = -1; _nextThink = now + 1.5f;
                }

                // Projeté devant la meute, du côté où il se trouve, si rien ne bloque.
                Vector3 side = right * (Vector3.Dot(v - head, right) >= 0f ? 1f : -1f);
                // Lands 4 m ahead of the player along the pack's heading and 2.5 m to the side
                // they were already on.
                Vector3 land = v + fwd * 4f + side * 2.5f;
                RaycastHit hit;
                // Snaps the landing point to ground found from 2 m above it down to 4 m below; if
                // none is found, the raw point is used.
                if (Physics.Raycast(land + Vector3.up * 2f, Vector3.down, out hit, 6f, ~0,
                        QueryTriggerInteraction.Ignore))
                    land = hit.point; // le sol de là-bas, pas celui d'ici
                // The teleport is skipped if a collider blocks the line between both points raised
                // 1 m, so the player is never thrown through a wall; stun and stamina loss still
                // apply.
                if (!Physics.Linecast(v + Vector3.up, land + Vector3.up, ~0,
                        QueryTriggerInteraction.Ignore))
                    p.CharacterMovementHandler.TeleportData = new NetworkTeleportData(
                        land, Quaternion.LookRotation(-fwd), false);

                // Stun is clamped to 0–10 s; CanMoveRules reads this per player and denies
                // movement until it passes.
                s.SetStunUntil(p.Index, now + Mathf.Clamp(_stun.Value, 0f, 10f));
                // Loss is a percentage of MaxHunger, clamped to 0–100%.
                float loss = Mathf.Clamp(_stamina.Value, 0, 100) / 100f * GameManager.Instance.MaxHunger;
                // Endurance : jamais jusqu'à zéro.
                p.Hunger = Mathf.Min(p.Hunger, Mathf.Max(p.Hunger - loss, p.IsWolf ? 0.25f : 1f));

                // Broadcast so Hunt.OnHit runs for the victim.
                ActionRequests.Broadcast(HitAction, p, 0, Vector3.zero);
                Achievements.ReportTo(p, "inc", "hunt_trampled", 1);
                Log.Info("[WildHunt] " + p.PlayerData.Username + " est renversé par la Chasse sauvage.");
            });
        }

        // Le passeur attend à un ponton connu de la carte, tiré au hasard.
        static void PlaceFerry(HuntState s)
        {
            // Clears any previous sacrificer; a ferryman already on (placed by the admin test
            // command) is kept in place.
            s.Sacrificer = -1;
            if (s.FerryOn) return;

            List<Vector4> pontoons = Pontoons.For(GameManager.Instance.MapID);
            // Without recorded pontoons for this map, the hunt rides without a ferryman, so nobody
            // can end it early.
            if (pontoons.Count == 0) { Log.Info("[WildHunt] Aucun ponton connu sur cette carte : pas de passeur."); return; }

            Vector4 pick = pontoons[Random.Range(0, pontoons.Count)];
            // Pontoon entries pack the position in xyz and the facing yaw in w.
            s.FerryPos = new Vector3(pick.x, pick.y, pick.z);
            s.FerryYaw = pick.w;
            s.FerryOn = true;
            Log.Info("[WildHunt] Le passeur attend au ponton " + s.FerryPos.ToString() + ".");
        }

        static void ServerSacrifice(PlayerController p)
        {
            HuntState s = State;
            // Only the host accepts a sacrifice, only while riding with the ferryman present, and
            // only from a live player.
            if (!Valid(s) || !s.Object.HasStateAuthority || p == null || p.IsDead || s.Phase != HuntState.Riding || !s.FerryOn) return;
            float now = Now(s);
            // A stunned player cannot board, and the player must be within 5 m flat of the
            // ferryman, the same distance as the hold signal.
            if (now < s.StunUntil(p.Index)
                || Flat(p.transform.position - s.FerryPos) > 5f) return;

            s.Phase = HuntState.Ferry;
            s.Sacrificer = p.Index;
            s.FerryAt = now;
            // LeaveAt is set to now as well, so LeaveTime counts from the boarding during the
            // crossing.
            s.LeaveAt = now;
            s.Target = -1;

            Quaternion look = Quaternion.Euler(0f, s.FerryYaw, 0f);
            // The sacrificer is placed on the ferryman's position facing his yaw; CanMoveRules
            // then denies movement for the crossing.
            p.CharacterMovementHandler.TeleportData = new NetworkTeleportData(s.FerryPos, look, false);

            Achievements.ReportTo(p, "inc", "hunt_ferry", 1);
            Log.Info("[WildHunt] " + p.PlayerData.Username + " paie le passage : la Chasse sauvage s'en retourne.");
        }

        // Fin de la traversée : qui a payé le passage meurt.
        static void EndFerry(HuntState s)
        {
            // Resolves the sacrificer before resetting state; a player who has left or already
            // died is simply not killed.
            PlayerController who = s.Sacrificer >= 0 ? PlayerLookup.ByIndex(s.Sacrificer) : null;
            s.Phase = HuntState.Idle;
            s.FerryOn = false;
            if (who != null && !who.IsDead) who.Rpc_Kill(Fusion.PlayerRef.None);
            s.Sacrificer = -1;
        }

        static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            // Works on the horizontal plane: p is projected onto segment a–b, with t clamped to
            // 0–1 so points beyond the ends measure to the nearest end; a segment shorter than
            // about 3 cm uses a alone.
            p.y = a.y = b.y = 0f;
            Vector3 seg = b - a;
            float t = seg.sqrMagnitude > 0.001f
                ? Mathf.Clamp01(Vector3.Dot(p - a, seg) / seg.sqrMagnitude)
                : 0f;
            return Vector3.Distance(p, a + seg * t);
        }

        // Temps écoulé depuis le cor ; négatif hors de l'alerte.
        internal static float WarnTime
        {
            get
            {
                HuntState s = State;
                // RideAt minus WarnSeconds is when the horn sounded, so this runs from 0 to 20
                // during Warning and is -1 otherwise.
                return Valid(s) && s.Phase == HuntState.Warning ? Now(s) - (s.RideAt - WarnSeconds) : -1f;
            }
        }

        /// <summary>
        /// True for the first 12 of the 20 warning seconds, the span during which movement and
        /// interaction are blocked.
        /// </summary>
        internal static bool InCinematic { get { return WarnTime >= 0f && WarnTime < CineSeconds; } }
        /// <summary>
        /// Start and End do not check Valid and still return the last hunt's points while Idle.
        /// </summary>
        internal static Vector3 Start { get { return State != null ? State.From : Vector3.zero; } }
        internal static Vector3 End { get { return State != null ? State.To : Vector3.zero; } }
        internal static int Phase { get { return Valid(State) ? State.Phase : HuntState.Idle; } }
        internal static bool Riding { get { return Phase == HuntState.Riding; } }
        internal static bool Warning { get { return Phase == HuntState.Warning; } }
        internal static int Target { get { return Valid(State) && State.Phase == HuntState.Riding ? State.Target : -1; } }
        /// <summary>
        /// Counts from LeaveAt during Leaving and Ferry, and is -1 in any other phase.
        /// </summary>
        internal static float LeaveTime { get { return Valid(State) && (State.Phase == HuntState.Leaving || State.Phase == HuntState.Ferry)
            ? Now(State) - State.LeaveAt : -1f; } }

        internal static bool FerryOn(out Vector3 pos, out float yaw)
        {
            HuntState s = State;
            pos = Vector3.zero; yaw = 0f;
            // Reports the ferryman only while riding or crossing, even if FerryOn was left true in
            // another phase.
            if (!Valid(s) || !s.FerryOn || (s.Phase != HuntState.Riding && s.Phase != HuntState.Ferry)) return false;
            pos = s.FerryPos; yaw = s.FerryYaw;
            return true;
        }

        /// <summary>
        /// Seconds since boarding, 0 to 17.5 during the crossing, -1 otherwise.
        /// </summary>
        internal static float FerryTime { get { return Valid(State) && State.Phase == HuntState.Ferry ? Now(State) - State.FerryAt : -1f; } }
        internal static int Sacrificer { get { return Valid(State) && State.Phase == HuntState.Ferry ? State.Sacrificer : -1; } }

        /// <summary>
        /// Sent from the local client; the host validates it in ServerSacrifice.
        /// </summary>
        internal static void RequestSacrifice(PlayerController local)
        {
            ActionRequests.Request(SacrificeAction, local, 0, Vector3.zero);
        }

        /// <summary>
        /// Must be called repeatedly while the key is held, since each accepted signal lasts only
        /// 0.8 s.
        /// </summary>
        internal static void SignalHolding(PlayerController local)
        {
            ActionRequests.Request(HoldAction, local, 0, Vector3.zero);
        }

        /// <summary>
        /// Remaining riding time on the network clock; 0 outside Riding and negative once EndAt has
        /// passed before the host switches phase.
        /// </summary>
        internal static float TimeLeft { get { return Valid(State) && State.Phase == HuntState.Riding ? State.EndAt - Now(State) : 0f; } }

        internal static bool Pack(out Vector3 head, out float yaw, out int seed)
        {
            HuntState s = State;
            head = Vector3.zero; yaw = 0f; seed = 0;
            // The pack exists in every phase but Idle, so clients keep drawing it during Warning,
            // Leaving and Ferry.
            if (!Valid(s) || s.Phase == HuntState.Idle) return false;
            head = s.PackPos; yaw = s.Yaw; seed = s.Seed;
            return true;
        }
    }
}
