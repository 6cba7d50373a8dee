/*
 * A BepInEx plugin that runs a networked car as a night hazard, with the state-authority peer
 * driving it and every peer reading the shared CarState. Awake binds the host settings, registers
 * CarState with the network hub, and hooks night changes, movement and interaction vetoes, action
 * requests, gunshots and smoke grenades. Each frame, Update on the authority moves the car through
 * its phases: None, then Asleep once parked, then Waking, then Hunting, possibly Stalled, and back
 * to Asleep. While hunting it takes either a dead driver's input or the Think/Sense brain, then
 * Drive moves the car and Collide knocks players down or kills them. The brain's mode, goal,
 * velocity, lock timer and per-player hit cooldowns live in static fields that these methods share
 * and that Wake resets. Clients ask for the wheel and send input through RequestDrive and
 * SendInput, and the server checks both before applying them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Fusion;
using LycansMods.Shared;

namespace LycansMod.DemonCarMod
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.demon-car";
        public const string Name = "Lycans Demon Car";
        public const string Version = "1.2.0";
        public const string Status = "test";

        static ConfigEntry<bool> _enabled, _onlyHalloween, _showWarning, _showCinematic;
        /// <summary>
        /// Priorities handed to the night, can-move and interact rule registries in Awake.
        /// </summary>
        const int NightPriority = 31, CanMovePriority = 9, InteractPriority = 36;
        static ConfigEntry<int> _chance;
        static ConfigEntry<int> _huntSeconds, _stamina, _bullets, _downSeconds;
        static ConfigEntry<float> _stunSeconds;
        static ConfigEntry<bool> _relentless;

        /// <summary>
        /// CineSeconds is how long the Waking phase lasts before Update turns it into Hunting.
        /// EatSeconds is the pause after devouring a victim, during which Update only slows the car
        /// down.
        /// </summary>
        public const float CineSeconds = 11f, EatSeconds = 2.8f;
        /// <summary>
        /// Keys shared by the server and clients. Hit, devour and shot are broadcast by the server
        /// to play effects, while drive and input are requested by clients and handled on the
        /// authority.
        /// </summary>
        const string HitAction = "ka.hit", DevourAction = "ka.devour", ShotAction = "ka.shot", DriveAction = "ka.drive", InputAction = "ka.input";
        /// <summary>
        /// Length is used for the eye offset in Sense, the front and back bounds in Collide, and
        /// the cover tolerance in ServerShot.
        /// </summary>
        public const float Length = 3.9f, Width = 1.7f;
        /// <summary>
        /// DriverSpeed is also the smoke-blinding radius, the probe length in Avoid and the
        /// height-smoothing rate in Drive. StallSeconds is also the earliest delay of a scheduled
        /// wake. LockSeconds is reached after three consecutive 0.25 s sightings in Sense.
        /// </summary>
        const float CruiseSpeed = 6f, InvestigateSpeed = 9f, ChargeSpeed = 17f,
                    DriverSpeed = 12f, ReverseSpeed = 4f, SightRange = 45f, SightAngle = 45f,
                    LockSeconds = 0.75f, ChargeSeconds = 7f, StallSeconds = 10f;
        /// <summary>
        /// Looked up again on each call, so it is null while the hub has no carrier. Every caller
        /// guards it with Valid.
        /// </summary>
        internal static CarState State => ModNetworkHub.Carrier?.GetComponent<CarState>();
        /// <summary>
        /// CarState timers (StunUntil, HuntUntil, BlindUntil and so on) use this network clock.
        /// _scheduled, _driverInputAt and _nextHonk use Time.time instead, so the two kinds of
        /// timer must not be compared with each other.
        /// </summary>
        internal static float Now(CarState s) => s != null && s.Runner != null ? s.Runner.SimulationTime : Time.time;
        internal static bool Valid(CarState s) => s != null && s.Object != null && s.Object.IsValid;
        /// <summary>
        /// Before Awake binds the settings, messages default to shown and cinematics to off.
        /// </summary>
        internal static bool ShowMessages { get { return _showWarning == null || _showWarning.Value; } }
        internal static bool ShowCinematics { get { return _showCinematic != null && _showCinematic.Value; } }

        void Awake()
        {
            Log.Use(Logger);
            // When the guard refuses, Awake returns before any setting is bound, leaving the
            // static ConfigEntry fields null.
            if (!DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", true, "La Ka Maudite est garée dans le village et se réveille certaines nuits (réglages de l'hôte).");
            _onlyHalloween = Config.Bind("Général", "SeulementHalloween", true, "Seulement pendant la saison Halloween (mod Lycans Halloween).");
            _chance        = Config.Bind("Général", "ChanceParNuit", 40, "Chance (%) qu'elle se réveille une nuit donnée.");
            _showWarning   = Config.Bind("Général", "AfficherMessages", true, "Affiche les annonces, titres et indications textuelles de la Ka Maudite.");
            _showCinematic = Config.Bind("Général", "AfficherCinematique", false, "Activé : tous les joueurs regardent le réveil de la Ka Maudite (caméra prise en main). Désactivé (par défaut) : le réveil se joue dans le monde, chacun continue de jouer.");
            _huntSeconds   = Config.Bind("Général", "ChasseSecondes", 180, "Durée de sa chasse (au plus jusqu'au matin).");
            _stamina    = Config.Bind("Choc", "EndurancePerdue", 50, "Endurance perdue au premier choc (% du maximum). Un villageois que le choc vide est tué net.");
            _bullets    = Config.Bind("Choc", "BallesPourCaler", 5, "Balles du fusil pour la faire caler 10 s.");
            _downSeconds = Config.Bind("Choc", "ATerreSecondes", 12, "Après un choc, temps pendant lequel un second choc dévore la victime.");
            _stunSeconds = Config.Bind("Choc", "EtourdiSecondes", 4f, "Temps pendant lequel la victime renversée ne peut pas bouger.");
            _relentless  = Config.Bind("Choc", "Acharnement", true, "Après un choc, elle fait demi-tour et fonce aussitôt sur sa victime à terre.");
            // Migration : les anciennes valeurs (version punitive) restent si l'hôte les a réglées ; les valeurs
            // par défaut, elles, passent au maniable (une fois seulement).
            ConfigEntry<bool> migrated = Config.Bind("Interne", "ReglagesPunitifs", false, "Interne : anciennes valeurs par défaut remplacées (version punitive).");
            // Runs once per config file. Only values still equal to the old defaults are raised,
            // so a value the host chose survives. The flag is then set so later launches skip this
            // block.
            if (!migrated.Value)
            {
                if (_huntSeconds.Value == 120) _huntSeconds.Value = 180;
                if (_stamina.Value == 30) _stamina.Value = 50;
                if (_bullets.Value == 3) _bullets.Value = 5;
                migrated.Value = true;
            }

            ModRegistry.Register(Guid, "world:demon-car");
            // The panel ranges limit only edits made through the panel. Update, Collide and
            // ServerShot clamp the hunt length, stamina, down time and bullet count again, because
            // the config file itself can hold any number.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("world", "Une voiture démoniaque dort dans le village… certaines nuits, elle chasse.")
                .Wiki("<b>Monde</b> · pack <b>Halloween</b>\n"
                    + "Une <b>Ford Ka démoniaque</b> est garée dans le village. Le jour, elle dort (on l'entend respirer). "
                    + "<b>Certaines nuits</b>, son moteur rugit tout seul : elle <b>chasse</b>.\n"
                    + "• Elle <b>entend</b> les coureurs, les voix et les tirs, et balaie le village de ses <b>phares</b> : "
                    +   "pris dedans un instant, tu es repéré — elle klaxonne et <b>fonce</b>.\n"
                    + "• Premier choc : <b>renversé</b> (projeté, étourdi, la moitié de ton endurance). "
                    +   "Elle fait <b>demi-tour</b> pour t'achever : si elle te repercute <b>à terre</b>, ses crocs te <b>dévorent</b>.\n"
                    + "• Elle ne passe <b>ni dans les maisons ni dans les escaliers</b>, et tourne mal : esquive-la au dernier moment.\n"
                    + "• <b>5 balles</b> la font caler 10 s ; un <b>fumigène</b> l'aveugle ; la <b>bougie maudite</b> la fait reculer.\n"
                    + "• Un joueur <b>mort</b> peut prendre son <b>volant</b> (E).")
                .AddInt("Chance par nuit (%)", () => _chance.Value, v => _chance.Value = v, 0, 100)
                .AddBool("Afficher les messages", () => _showWarning.Value, v => _showWarning.Value = v,
                    "Désactiver pour cacher toutes les informations textuelles propres à la Ka Maudite.")
                .AddBool("Caméra cinématique pour tous", () => _showCinematic.Value, v => _showCinematic.Value = v,
                    "Activé : tout le monde regarde le réveil. Désactivé : le réveil se joue dans le monde, chacun continue de jouer.")
                .AddInt("Durée de chasse (s)", () => _huntSeconds.Value, v => _huntSeconds.Value = v, 20, 600)
                .AddInt("Balles pour caler", () => _bullets.Value, v => _bullets.Value = v, 1, 10)
                .AddInt("Endurance perdue au choc (%)", () => _stamina.Value, v => _stamina.Value = v, 0, 100, "Un villageois que le choc vide est tué net.")
                .AddInt("À terre (s)", () => _downSeconds.Value, v => _downSeconds.Value = v, 2, 30, "Un second choc pendant ce temps : dévoré.")
                .AddBool("Acharnement", () => _relentless.Value, v => _relentless.Value = v, "Après un choc, elle revient aussitôt sur sa victime.")
                .AddBool("Seulement pendant Halloween", () => _onlyHalloween.Value, v => _onlyHalloween.Value = v);
            ModConfigPanel.EnsureInstalled();

            // Registered so that the hub carrier gets the CarState component that State reads.
            ModNetworkHub.Register<CarState>();
            // The car holds the shared event lock only while it is Waking, Hunting or Stalled.
            // Asleep and None leave the lock free for other events.
            EventLock.Publish("demon-car", () => { CarState cs = State; return Valid(cs) && (cs.Phase == CarState.Waking || cs.Phase == CarState.Hunting || cs.Phase == CarState.Stalled); });
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            Car.Install(gameObject);

            // Night itself : a new night decides on the wake-up, an ended night puts her to sleep.
            LightingRules.OnNightChanged(NightPriority, Name, (ctx) =>
            {
                // Only the server decides. Clients rely on the replicated phase.
                if (!ctx.IsServer) return;
                CarState s = State;
                // Cleared on every night change, so a wake decided for an earlier night can never
                // fire later.
                _scheduled = -1f;
                // At day, a hunting or stalled car is parked again. A Waking car is left alone
                // here.
                if (!ctx.IsNightTime) { if (Valid(s) && (s.Phase == CarState.Hunting || s.Phase == CarState.Stalled)) Sleep(s); return; }
                // With a chance of 40, Random.value*100 falls below it on about 40% of nights. A
                // value of 0 or less never wakes the car and 100 or more always does. The wake is
                // then scheduled 10 to 40 seconds later.
                if (Allowed() && UnityEngine.Random.value * 100f < _chance.Value)
                    _scheduled = Time.time + UnityEngine.Random.Range(StallSeconds, 40f);
            });

            // During a cinematic wake nobody may move. Otherwise only a player whose stun timer
            // from Collide has not run out is held in place.
            CanMoveRules.Decide(CanMovePriority, Name, p =>
            {
                CarState s = State;
                if (!Valid(s) || p == null) return CanMoveDecision.NoOpinion;
                if (ShowCinematics && s.Phase == CarState.Waking) return CanMoveDecision.Deny;
                return Now(s) < s.StunUntil(p.Index) ? CanMoveDecision.Deny : CanMoveDecision.NoOpinion;
            });
            InteractRules.Before(InteractPriority, Name, (ctx) =>
            {
                CarState s = State;
                // Marking the interaction handled blocks every player interaction while the
                // cinematic wake plays.
                if (Valid(s) && ShowCinematics && s.Phase == CarState.Waking) ctx.Handled = true;
            });

            // The hit, devour and shot broadcasts are passed to Car to play their effects. The
            // drive request goes to ServerDrive, which checks authority itself, and any nonzero
            // value means taking the wheel.
            ActionRequests.Register(HitAction, (victim, index, at) => Car.OnHit(victim));
            ActionRequests.Register(DevourAction, (victim, unused, at) => Car.OnDevour(victim));
            ActionRequests.Register(ShotAction, (shooter, unused, at) => Car.OnShot(at));
            ActionRequests.Register(DriveAction, (p, on, unused) => ServerDrive(p, on != 0));
            // A player counts as the driver only while the car is hunting or stalled, even if
            // Driver still holds their index.
            GhostHooks.PublishDriver(index => { CarState s = State; return Valid(s) && (s.Phase == CarState.Hunting || s.Phase == CarState.Stalled) && s.Driver == index; });

            ActionRequests.Register(InputAction, (p, unused, input) =>
            {
                CarState s = State;
                // Input is accepted only on the authority and only from the current driver. The
                // timestamp feeds the one-second freshness check in Update.
                if (Valid(s) && s.Object.HasStateAuthority && p != null && s.Driver == p.Index) { _driverInput = input; _driverInputAt = Time.time; }
            });
            On.PlayerController.Rpc_ShowShot += (orig, self) =>
            {
                orig(self);
                CarState s = State;
                // The original RPC runs first. The server then tests whether the shot hit the car,
                // and shots from dead players are ignored.
                if (Valid(s) && s.Object.HasStateAuthority && self != null && !self.IsDead) ServerShot(s, self);
            };
            // Smoke blinds her : in a cloud she can barely see where she's going.
            On.SmokeItem.ItemTriggered += (orig, self) =>
            {
                orig(self);
                CarState s = State;
                // Only the authority reacts, only to a smoke item it has authority over, and only
                // while the car is hunting.
                if (!Valid(s) || !s.Object.HasStateAuthority || self == null || !self.HasStateAuthority || s.Phase != CarState.Hunting) return;
                PlayerController smoker = PlayerRegistry.GetPlayer(self.Owner);
                // The thrower must stand within 12 units (DriverSpeed) of the car.
                if (smoker != null && Vector3.Distance(smoker.transform.position, s.Pos) < DriverSpeed)
                {
                    // Six seconds of blindness: Sense stops using sight and DriverControls wobbles
                    // the steering. Target, charge and lock are dropped, so she goes back to
                    // wandering.
                    s.BlindUntil = Now(s) + 6f;
                    s.Target = -1;
                    s.Charging = false;
                    _mode = Mode.Wander;
                    _lock = 0;
                }
            };

            Parking.Load();
            AdminCommands.Register("Ka Maudite", "Noter sa place de parking ici (regard = sa direction)", () =>
            {
                Vector4? spot = Parking.RecordHere();
                CarState s = State;
                // If she is asleep or not yet placed, she is moved at once to the new spot. The
                // spot's w component holds the yaw.
                if (spot != null && Valid(s) && s.Object.HasStateAuthority && (s.Phase == CarState.Asleep || s.Phase == CarState.None))
                {
                    _enabled.Value = true;
                    Vector3 pos = new Vector3(spot.Value.x, spot.Value.y, spot.Value.z);
                    // When no ground is found the recorded height is kept.
                    float g = Car.GroundY(pos); if (!float.IsNaN(g)) pos.y = g;
                    ParkAt(s, pos, spot.Value.w);
                }
            });
            AdminCommands.Register("Ka Maudite", "Supprimer la place de parking la plus proche", Parking.RemoveNearest);
            // The event lock and the night hooks
            EventHooks.Register("demon-car", "Ka Maudite", "Cursed Ka",
                () => Allowed() && EventLock.OtherActive("demon-car") == null && EventLock.UsedThisCycle("demon-car") == null, () => { _scheduled = Time.time; return true; });

            // The wake still goes through Update, which acts only from Asleep, during play and
            // while Allowed holds.
            AdminCommands.Register("Ka Maudite", "La réveiller maintenant", () => { _enabled.Value = true; _scheduled = Time.time; });
            AdminCommands.Register("Ka Maudite", "La rendormir", () => { CarState s = State; if (Valid(s) && s.Object.HasStateAuthority) Sleep(s); });
            AdminCommands.Register("Ka Maudite", "La garer devant moi", () =>
            {
                CarState s = State;
                PlayerController me = PlayerController.Local;
                if (!Valid(s) || !s.Object.HasStateAuthority || me == null) return;
                _enabled.Value = true;
                // Five units ahead of the admin, turned 180 degrees so the car faces back toward
                // them.
                Vector3 at = me.transform.position + me.transform.forward * 5f;
                float g = Car.GroundY(at); if (!float.IsNaN(g)) at.y = g;
                s.Pos = at;
                s.Yaw = me.transform.eulerAngles.y + 180f;
                // Moving from None to Asleep stops Update from parking the car again at a random
                // spot.
                if (s.Phase == CarState.None) s.Phase = CarState.Asleep;
            });
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }
        /// <summary>
        /// The car is allowed when enabled and, if the season setting is on, only while the current
        /// season is Halloween.
        /// </summary>
        static bool Allowed() => _enabled.Value && (!_onlyHalloween.Value || SeasonHooks.Current == SeasonHooks.Halloween);

        // ----------------------------------------------------------------- the server's driving brain
        void Update()
        {
            CarState s = State;
            if (!Valid(s) || !s.Object.HasStateAuthority) return;
            // Any Play state counts as night here. Night itself is judged by the lighting hook.
            bool night = GameManager.LocalGameState == GameState.EGameState.Play;
            float now = Now(s);
            // Leaving play resets the car to None, so the next play session parks it again. During
            // play while not Allowed, the state is kept as it is.
            if (!night || !Allowed()) { if (s.Phase != CarState.None && !night) { s.Phase = CarState.None; s.Driver = -1; s.Target = -1; } return; }

            // The first frame of play parks the car. If parking fails, it is tried again on every
            // frame.
            if (s.Phase == CarState.None && !Park(s)) return;

            // The one and only wake-up : decided at nightfall, lived when the decided moment comes.
            if (_scheduled > 0f && Time.time >= _scheduled && s.Phase == CarState.Asleep)
            {
                // A use in this cycle cancels the wake. Another active event only delays it by 15
                // s, and the check runs again.
                string active = EventLock.UsedThisCycle("demon-car");
                string other = active == null ? EventLock.OtherActive("demon-car") : null;
                if (active != null)
                {
                    _scheduled = -1f; Log.Info($"[DemonCar] Pas de réveil : {active} a déjà eu lieu ce cycle.");
                }
                else if (other != null)
                {
                    // Another demon is already out : wait for her to go back to sleep (or the night to end).
                    _scheduled = Time.time + 15f; Log.Info($"[DemonCar] En attente : {other} est déjà là.");
                }
                else
                {
                    _scheduled = -1f;
                    Wake(s, now);
                }
            }

            // A driver leaving resumes the chase on her own.
            if (s.Driver >= 0)
            {
                PlayerController d = PlayerLookup.ByIndex(s.Driver);
                // The seat is freed when the driver is gone, revived, disconnected, or the car is
                // no longer hunting or stalled.
                if (d == null || !d.IsDead || d.IsDisconnected || (s.Phase != CarState.Hunting && s.Phase != CarState.Stalled)) s.Driver = -1;
            }
            // After 11 s of waking the hunt starts. With the default 180 it lasts 180 s, clamped
            // to 20–600, and she honks.
            if (s.Phase == CarState.Waking && now >= s.CineStart + CineSeconds) { s.Phase = CarState.Hunting; s.HuntUntil = now + Mathf.Clamp(_huntSeconds.Value, 20, 600); s.HonkAt = now; }
            if (s.Phase == CarState.Stalled && now >= s.StallUntil) s.Phase = CarState.Hunting;
            if (s.Phase == CarState.Hunting && now >= s.HuntUntil) { Sleep(s); return; }

            // While she is not hunting, or is still eating, speed and velocity fall by 14 per
            // second, so 17 reaches 0 in about 1.2 s. No collisions are tested during this time.
            if (s.Phase != CarState.Hunting || now < s.EatUntil)
            {
                s.Speed = Mathf.MoveTowards(s.Speed, 0f, Time.deltaTime * 14f);
                _vel = Vector3.MoveTowards(_vel, Vector3.zero, Time.deltaTime * 14f);
                s.Drift = 0f;
                return;
            }

            float throttle, steer;
            // The driver's input is used only if it arrived within the last second. Otherwise the
            // brain drives, even with a driver seated.
            if (s.Driver >= 0 && Time.time - _driverInputAt < 1f) DriverControls(s, now, out throttle, out steer);
            else Think(s, now, out throttle, out steer);
            Drive(s, Time.deltaTime, throttle, steer);
            Collide(s, now);
        }

        /// <summary>
        /// A negative value means no wake is pending. Otherwise it is a Time.time moment.
        /// </summary>
        static float _scheduled = -1f;

        /// <summary>
        /// Loot positions on the current map that are not sheltered become the candidate spots.
        /// They are stored in _spots, which wandering and Unstick reuse. With no loot the car fails
        /// to park, even if reserved spots exist.
        /// </summary>
        static bool Park(CarState s)
        {
            int map = GameManager.Instance.MapID;
            _spots = UnityEngine.Object.FindObjectsOfType<Loot>().Where(l => l != null && l.GetMapID() == map)
                                       .Select(l => l.transform.position).Where(p => !Car.Sheltered(p)).ToList();
            if (_spots.Count == 0) return false;
            // Une place notée dans la version du mod : elle y revient (orientée comme l'hôte l'a voulu).
            List<Vector4> reserved = Parking.For(map);
            if (reserved.Count > 0)
            {
                Vector4 pick = reserved[UnityEngine.Random.Range(0, reserved.Count)];
                Vector3 at = new Vector3(pick.x, pick.y, pick.z);
                float g = Car.GroundY(at); if (!float.IsNaN(g)) at.y = g;
                ParkAt(s, at, pick.w);
                return true;
            }
            // Up to 40 tries, each 4 to 9 units from a random loot spot with a random yaw. A try
            // is rejected when it has no ground, is sheltered, or is blocked.
            for (int i = 0; i < 40; i++)
            {
                Vector3 spot = _spots[UnityEngine.Random.Range(0, _spots.Count)]
                             + UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                             * Vector3.forward * UnityEngine.Random.Range(4f, 9f);
                float g = Car.GroundY(spot);
                if (float.IsNaN(g)) continue;
                spot.y = g;
                float yaw = UnityEngine.Random.Range(0f, 360f);
                if (Car.Sheltered(spot) || Car.Blocked(spot, yaw, 0f)) continue;
                ParkAt(s, spot, yaw);
                return true;
            }
            return false;
        }

        static void ParkAt(CarState s, Vector3 p, float yaw)
        {
            // Resets the driver, target, hit count and brain velocity, and leaves the CarState
            // timers as they were.
            s.Pos = p; s.Yaw = yaw; s.Speed = 0f;
            s.Phase = CarState.Asleep; s.Driver = -1; s.Target = -1; s.Hits = 0;
            _vel = Vector3.zero;
            Log.Info($"[DemonCar] La Ka Maudite est garée en {p}.");
        }

        static void Wake(CarState s, float now)
        {
            // Claims the shared event lock, which is what stops other events during this cycle.
            EventLock.MarkStarted("demon-car");
            s.Phase = CarState.Waking;
            s.CineStart = now;
            s.Hits = 0;
            s.EatUntil = 0f;
            _vel = Vector3.zero;
            // The chase starts from where she waits : nothing held over from the previous hunt.
            _mode = Mode.Wander;
            _goal = s.Pos;
            _modeUntil = 0f;
            _lock = 0f;
            // Hit cooldowns from the last hunt are dropped, so nobody is immune when she wakes.
            NextHit.Clear();
            Log.Info("[DemonCar] La Ka Maudite se réveille.");
        }

        static void Sleep(CarState s)
        {
            // She returns to the reserved spot nearest to where she stopped. With none reserved,
            // she falls asleep where she is.
            List<Vector4> reserved = GameManager.Instance != null ? Parking.For(GameManager.Instance.MapID) : new List<Vector4>();
            if (reserved.Count > 0)
            {
                Vector4 pick = reserved.OrderBy(p => Vector3.Distance(new Vector3(p.x, p.y, p.z), s.Pos)).First();
                Vector3 at = new Vector3(pick.x, pick.y, pick.z);
                float g = Car.GroundY(at); if (!float.IsNaN(g)) at.y = g;
                ParkAt(s, at, pick.w);
            }
            // Charging is cleared here as well, because ParkAt does not touch it.
            s.Phase = CarState.Asleep; s.Driver = -1; s.Target = -1; s.Charging = false; s.Speed = 0f;
            Log.Info("[DemonCar] La Ka Maudite se rendort.");
        }

        // ------------------------------------------------------- driving it : a dead player with the keys
        static void ServerDrive(PlayerController p, bool on)
        {
            CarState s = State;
            // Client requests arrive here. Only the authority applies them.
            if (!Valid(s) || !s.Object.HasStateAuthority || p == null) return;
            // Only the seated player can give the wheel up.
            if (!on) { if (s.Driver == p.Index) s.Driver = -1; return; }
            if (s.Driver >= 0) return;
            // The seat must be free, and the player must be dead, connected and not a revenant.
            if (!p.IsDead || p.IsDisconnected || GhostHooks.IsRevenant(p.Index)) return;
            if (s.Phase != CarState.Hunting && s.Phase != CarState.Stalled) return;
            s.Driver = p.Index; s.Target = -1; s.Charging = false;
            // Input is zeroed and the timestamp set, so the one-second window in Update starts
            // from this moment.
            _driverInputAt = Time.time; _driverInput = Vector3.zero;
            Achievements.ReportTo(p, "inc", "ka_driven", 1);
            Log.Info($"[DemonCar] {p.PlayerData.Username} prend le volant.");
        }

        static void DriverControls(CarState s, float now, out float throttle, out float steer)
        {
            // The input vector packs throttle in x, steering in y and horn in z. SendInput builds
            // it.
            throttle = Mathf.Clamp(_driverInput.x, -1f, 1f);
            steer = Mathf.Clamp(_driverInput.y, -1f, 1f);
            // Flooring it gets them there quickly, honking scatters what's left.
            s.Charging = throttle > 0.5f && s.Speed > InvestigateSpeed;
            // The horn works at most once every 3 s of Time.time.
            if (_driverInput.z > 0.5f && Time.time >= _nextHonk) { _nextHonk = Time.time + 3f; s.HonkAt = now; }
            // The wobble is added after clamping, so steering can reach ±1.6 while she is blind.
            if (now < s.BlindUntil) steer += Mathf.Sin(now * 7f) * 0.6f;
        }

        // ------------------------------------------------------------------------------- her mind
        enum Mode { Wander, Investigate, Charge, Recover }
        static Mode _mode = Mode.Wander;
        static Vector3 _goal;
        static Vector3 _vel;
        // Throttle of the driving mode (set by Think), speed and reversing of the recovery mode.
        static float _targetSpeed = CruiseSpeed, _reverseSteer = 1f;
        /// <summary>
        /// _modeUntil ends the current mode. _nextThink spaces Sense calls. _lock is the
        /// accumulated sighting time, and _reverseUntil ends forced reversing.
        /// </summary>
        static float _modeUntil, _nextThink, _lock, _reverseUntil;
        /// <summary>
        /// Index of the player the lock is building on, or -1 when none.
        /// </summary>
        static int _locked = -1;
        static List<Vector3> _spots = new List<Vector3>();
        /// <summary>
        /// Per player index, the time before which Collide ignores that player.
        /// </summary>
        static readonly Dictionary<int, float> NextHit = new Dictionary<int, float>();
        // A driver at the wheel drives with the keyboard.
        static Vector3 _driverInput;
        static float _driverInputAt;
        static float _nextHonk;

        /// <summary>
        /// Yaw is in degrees around the up axis.
        /// </summary>
        static Vector3 Forward(CarState s) { return UnityEngine.Quaternion.Euler(0f, s.Yaw, 0f) * Vector3.forward; }

        static void Think(CarState s, float now, out float throttle, out float steer)
        {
            Vector3 pos = s.Pos;
            Vector3 forward = Forward(s);
            bool blind = now < s.BlindUntil;

            if (now >= _nextThink)
            {
                // Sense runs every 0.25 s, the same step it adds to or removes from the lock.
                _nextThink = now + 0.25f;
                Sense(s, now, pos, forward, blind);
            }

            // The cursed candle's light ahead of her makes her back off.
            if (CandleHooks.InLight(pos + forward * 4.45f) && now >= _reverseUntil)
            {
                _reverseUntil = now + 1.6f;
                _mode = Mode.Recover; _modeUntil = now + 2.5f; s.Charging = false; s.Target = -1;
            }

            // Full reverse, which Drive limits to ReverseSpeed (4), turning to one side.
            if (now < _reverseUntil) { throttle = -1f; steer = _reverseSteer; return; }

            PlayerController target = s.Target >= 0 ? PlayerLookup.ByIndex(s.Target) : null;
            float wantedSpeed = CruiseSpeed;
            switch (_mode)
            {
                case Mode.Charge:
                    // The charge ends when the target dies, disappears, gets under shelter, or
                    // after 7 s.
                    if (target == null || target.IsDead || Car.Sheltered(target.transform.position) || now >= _modeUntil)
                    {
                        _mode = Mode.Recover; _modeUntil = now + 2.5f; s.Charging = false; s.Target = -1;
                    }
                    else
                    {
                        // She leads along the target's facing. At 17 units away the lead is 17/17
                        // = 1, which is clamped to 0.8, so she aims 3.2 units ahead of them.
                        float lead = Mathf.Clamp(Vector3.Distance(pos, target.transform.position) / ChargeSpeed, 0f, 0.8f);
                        _goal = target.transform.position + target.transform.forward * lead * 4f;
                        wantedSpeed = ChargeSpeed;
                    }
                    break;
                case Mode.Investigate:
                    wantedSpeed = InvestigateSpeed;
                    // The investigation ends within 4 flat units of the noise or after its 8 s.
                    if (Flat(_goal - pos) < 4f || now >= _modeUntil) _mode = Mode.Wander;
                    break;
                case Mode.Recover:
                    wantedSpeed = 3f;
                    if (now >= _modeUntil) _mode = Mode.Wander;
                    break;
            }
            // A new wander goal is chosen when she is within 5 units or after 15 s. Without spots
            // she picks a random point within 30 units, and its height does not matter because
            // toGoal is flattened.
            if (_mode == Mode.Wander && (Flat(_goal - pos) < 5f || now >= _modeUntil))
            {
                _goal = _spots.Count > 0 ? _spots[UnityEngine.Random.Range(0, _spots.Count)] : pos + UnityEngine.Random.insideUnitSphere * 30f;
                _modeUntil = now + 15f;
            }

            Vector3 toGoal = _goal - pos; toGoal.y = 0f;
            // Every 1.5 s she checks whether she moved less than 0.8 flat units. If so and she is
            // not already reversing, she backs off.
            if (now >= _stuckCheck)
            {
                if (Flat(pos - _stuckPos) < 0.8f && now >= _reverseUntil) Unstick(s, now);
                _stuckPos = pos; _stuckCheck = now + 1.5f;
            }
            // Avoid can call Unstick itself, which is why reversing is tested again right after.
            float bestYaw = toGoal.sqrMagnitude > 0.01f ? Avoid(s, toGoal.normalized) : 0f;

            if (now < _reverseUntil) { throttle = -1f; steer = _reverseSteer; return; }
            // A 35° window gives full steering, so a 15° window gives about 0.43.
            steer = Mathf.Clamp(bestYaw / 35f, -1f, 1f);
            throttle = Mathf.Abs(bestYaw) < 110f ? 1f : 0.35f;
            s.Charging = _mode == Mode.Charge;
            // Drive reads this as the top speed when no driver is seated.
            _targetSpeed = wantedSpeed;
        }

        // Her eyes and ears : sound lures her towards it, her lights pick out whoever they touch.
        static void Sense(CarState s, float now, Vector3 pos, Vector3 fwd, bool blind)
        {
            // Senses are ignored while charging or recovering, so nothing can interrupt those
            // modes.
            if (_mode == Mode.Charge || _mode == Mode.Recover) return;
            PlayerController seen = null; float best = float.MaxValue;
            // The eye sits 0.9 units up at her front bumper.
            Vector3 eye = pos + Vector3.up * 0.9f + fwd * (Length * 0.5f);
            PlayerRegistry.ForEach(p =>
            {
                if (p == null || p.IsDead || p.IsDisconnected) return;
                Vector3 t = p.transform.position;
                if (Car.Sheltered(t)) return;
                Vector3 to = t + Vector3.up - eye; float dist = to.magnitude;
                bool running = p.MovementAction == 2;
                // Only while wandering: running within 40, talking within 30, or anyone within 10
                // sends her to investigate for 8 s. Once the mode changes, later players in the
                // same pass no longer redirect her.
                if (_mode == Mode.Wander && ((running && dist < 40f) || (p.IsTalking && dist < 30f) || dist < 10f))
                {
                    _mode = Mode.Investigate; _goal = t; _modeUntil = now + 8f;
                }
                // Sight needs her not to be blind, the player within 45 units, and within 45° of
                // her heading on the flat.
                if (blind || dist > SightRange || Vector3.Angle(fwd, new Vector3(to.x, 0f, to.z)) > SightAngle) return;
                // The line from her eye to the player's chest must be clear, or its first hit must
                // belong to that player.
                if (Physics.Linecast(eye, t + Vector3.up, out RaycastHit sight, ~0, QueryTriggerInteraction.Ignore)
                    && sight.collider.GetComponentInParent<PlayerController>() != p) return;
                if (dist < best) { best = dist; seen = p; }
            });
            // The lock grows only for the same player, or when no one is locked. Any other case,
            // including a different player being seen, makes it decay. Three consecutive sightings
            // reach 0.75 and she charges.
            if (seen != null && (_locked == seen.Index || _locked < 0)) { _locked = seen.Index; _lock += 0.25f; s.Target = seen.Index; }
            else { _lock = Mathf.Max(0f, _lock - 0.25f); if (_lock <= 0f) { _locked = -1; s.Target = -1; } }
            if (_lock >= LockSeconds && seen != null)
            {
                _mode = Mode.Charge; _modeUntil = now + ChargeSeconds; _lock = 0f;
                s.HonkAt = now;
                Log.Info($"[DemonCar] Repéré : {seen.PlayerData.Username} ; elle fonce.");
            }
        }

        static void Drive(CarState s, float dt, float throttle, float steer)
        {
            Vector3 fwd = Forward(s);
            // sv is the forward part of the velocity, so sliding sideways does not count as speed.
            float sv = Vector3.Dot(_vel, fwd);
            // Full allowed speed in her face, anything less when she's turned every which way or crawling out.
            float wanted = s.Driver >= 0 ? DriverSpeed : _targetSpeed;
            // Positive throttle scales the driver's or brain's top speed. Negative throttle scales
            // ReverseSpeed.
            float goal = throttle >= 0f ? throttle * wanted : throttle * ReverseSpeed;
            // Speeding up in the same direction uses 7 per second. Braking or changing direction
            // uses 14.
            float accel = Mathf.Abs(goal) > Mathf.Abs(sv) && (sv == 0f || Mathf.Sign(goal) == Mathf.Sign(sv)) ? 7f : 14f;
            sv = Mathf.MoveTowards(sv, goal, accel * dt);
            // Steering does nothing at standstill and is full at 3. It then falls to 60% at 17, so
            // a full turn at 17 is 95 × 0.6 = 57° per second. The direction is flipped when
            // reversing.
            float steerEff = Mathf.Clamp01(Mathf.Abs(sv) / 3f) * Mathf.Lerp(1f, 0.6f, Mathf.Abs(sv) / ChargeSpeed);
            float yaw = s.Yaw + steer * 95f * steerEff * Mathf.Sign(sv == 0f ? 1f : sv) * dt;

            Vector3 newFwd = UnityEngine.Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Hard steering above speed 8 lets the velocity lag behind the heading, which makes
            // the slide that Drift reports. The 1 - exp(-k·dt) factor keeps this the same at any
            // frame rate.
            float turn = Mathf.Abs(steer) > 0.65f && Mathf.Abs(sv) > 8f ? 2.2f : 9f;
            Vector3 wantedVel = newFwd * sv;
            _vel = Vector3.Lerp(_vel, wantedVel, 1f - Mathf.Exp(-turn * dt));
            // Velocity is kept flat and capped at 1.05·|sv| + 0.5, so the lag never adds speed.
            _vel = Vector3.ClampMagnitude(new Vector3(_vel.x, 0f, _vel.z), Mathf.Max(Mathf.Abs(sv), 0.01f) * 1.05f + 0.5f);
            Vector3 next = s.Pos + _vel * dt;
            float g = Car.GroundY(next);
            // With no ground or a blocked path she does not move. She bounces back at a quarter of
            // her velocity, and only the brain is sent to back off.
            if (float.IsNaN(g) || Car.Blocked(next, yaw, Mathf.Sign(sv == 0f ? 1f : sv)))
            {
                _vel = -_vel * 0.25f;
                s.Speed = Vector3.Dot(_vel, newFwd);
                if (s.Driver < 0) Unstick(s, Now(s));
                s.Yaw = yaw; s.Drift = 0f;
                return;
            }
            // Height follows the ground smoothly at rate 12, not in steps.
            next.y = Mathf.Lerp(s.Pos.y, g, 1f - Mathf.Exp(-dt * DriverSpeed));
            s.Pos = next;
            s.Yaw = yaw;
            s.Speed = Vector3.Dot(_vel, newFwd);
            // Drift is the signed angle between heading and velocity, and it is reported only
            // above speed 2.
            s.Drift = _vel.sqrMagnitude > 4f ? Vector3.SignedAngle(newFwd, _vel, Vector3.up) : 0f;
        }

        static float _stuckCheck;
        static Vector3 _stuckPos;

        /// <summary>
        /// Called from Think, Drive and Avoid. The 1.2 s of reverse in Think and the 2 s of
        /// recovery both start from now.
        /// </summary>
        static void Unstick(CarState s, float now)
        {
            // Back off in a random direction and try another one — the recovery mode goes nowhere itself.
            _mode = Mode.Recover; _modeUntil = now + 2f;
            _reverseUntil = now + 1.2f; _reverseSteer = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            s.Charging = false;
            _goal = _spots.Count > 0 ? _spots[UnityEngine.Random.Range(0, _spots.Count)] : s.Pos;
        }

        // Steering to pass the obstacle-free window nearest to the goal — and if even that way is hemmed in
        // closer than her own reach, she backs out.
        static float Avoid(CarState s, Vector3 goalDir)
        {
            Vector3 fwd = Forward(s);
            float bestScore = float.MinValue, bestYaw = 0f;
            float goal = Vector3.SignedAngle(fwd, goalDir, Vector3.up);
            for (int i = -6; i <= 6; i++)
            {
                float a = i * 15f;
                Vector3 d = UnityEngine.Quaternion.Euler(0f, a, 0f) * fwd;
                float score = Car.Clearance(s.Pos, d, DriverSpeed) / DriverSpeed * 1.6f - Mathf.Abs(Mathf.DeltaAngle(a, goal)) / 180f;
                if (score > bestScore) { bestScore = score; bestYaw = a; }
            }
            // If even the best heading is blocked within 2.2 units, she backs off.
            if (Car.Clearance(s.Pos, UnityEngine.Quaternion.Euler(0f, bestYaw, 0f) * fwd, DriverSpeed) < 2.2f)
                Unstick(s, Now(s));
            return bestYaw;
        }

        // ------------------------------------------------------------------------- slamming people down
        static void Collide(CarState s, float now)
        {
            // Below speed 3.5 nobody is hit, so a crawling or stopped car is harmless.
            if (Mathf.Abs(s.Speed) < 3.5f) return;
            Vector3 pos = s.Pos;
            Vector3 fwd = Forward(s);
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            PlayerController driver = s.Driver >= 0 ? PlayerLookup.ByIndex(s.Driver) : null;
            PlayerRegistry.ForEach(p =>
            {
                if (p == null || p.IsDead || p.IsDisconnected || (NextHit.TryGetValue(p.Index, out float hitAt) && now < hitAt)) return;
                Vector3 to = p.transform.position - pos;
                // The hit box is within 1.8 units vertically and 1.3 sideways.
                if (Mathf.Abs(to.y) > 1.8f || Mathf.Abs(Vector3.Dot(to, right)) > 1.3f) return;
                float along = Vector3.Dot(to, fwd) * Mathf.Sign(s.Speed);
                // Along her travel direction the box runs from 1.95 behind her centre to 2.55
                // ahead of it, so reversing hits with the rear.
                if (along < -Length * 0.5f || along > Length * 0.5f + 0.6f) return;
                // Each player can be hit once every 1.5 s, which stops a single pass from counting
                // twice.
                NextHit[p.Index] = now + 1.5f;
                // She devours a victim already knocked down : one last run at them lying in the road.
                if (now < s.DownUntil(p.Index))
                {
                    // Update stops her for 2.8 s while she eats.
                    s.EatUntil = now + EatSeconds;
                    s.EatVictim = p.Index;
                    s.Speed = 0f;
                    _vel = Vector3.zero;
                    p.Rpc_Kill(PlayerRef.None);
                    ActionRequests.Broadcast(DevourAction, p, 0, default(Vector3));
                    Achievements.ReportTo(p, "inc", "ka_devoured", 1);
                    if (driver != null) Achievements.ReportTo(driver, "inc", "ka_driver_kills", 1);
                    Log.Info($"[DemonCar] {p.PlayerData.Username} est dévoré par la Ka Maudite.");
                    return;
                }
                // Sent sliding aside. Going back to her would mean driving straight into her, so the push goes sideways.
                float side = Vector3.Dot(to, right) >= 0f ? 1f : -1f;
                // The player is thrown 4.5 units in her travel direction and 2.5 units toward the
                // side they stood on. They are moved only if the straight line there is clear, and
                // they land facing her.
                Vector3 thrown = p.transform.position + fwd * Mathf.Sign(s.Speed) * 4.5f + right * (side * 2.5f);
                float g = Car.GroundY(thrown); if (!float.IsNaN(g)) thrown.y = g;
                if (!Physics.Linecast(p.transform.position + Vector3.up, thrown + Vector3.up, ~0, QueryTriggerInteraction.Ignore))
                    p.CharacterMovementHandler.TeleportData = new NetworkTeleportData(thrown, UnityEngine.Quaternion.LookRotation(-fwd), false);
                // Stun is clamped to 0–10 s and down time to 2–30 s. A second hit before the down
                // time ends devours the victim.
                s.SetStunUntil(p.Index, now + Mathf.Clamp(_stunSeconds.Value, 0f, 10f));
                s.SetDownUntil(p.Index, now + Mathf.Clamp(_downSeconds.Value, 2, 30));
                // Half a stamina, like one encounter head-on : someone already that drained goes down for good.
                float drain = Mathf.Clamp(_stamina.Value, 0, 100) / 100f * GameManager.Instance.MaxHunger;
                // With 50%, drain is half of MaxHunger. A villager at or under that is killed
                // outright, while a wolf is never killed here and is left with at least 0.25.
                if (!p.IsWolf && p.Hunger - drain <= 0f)
                {
                    p.Rpc_Kill(PlayerRef.None);
                    ActionRequests.Broadcast(DevourAction, p, 0, default(Vector3));
                    Achievements.ReportTo(p, "inc", "ka_devoured", 1);
                    if (driver != null) Achievements.ReportTo(driver, "inc", "ka_driver_kills", 1);
                    Log.Info($"[DemonCar] {p.PlayerData.Username} est tué net par la Ka Maudite.");
                    return;
                }
                p.Hunger = p.IsWolf ? Mathf.Max(p.Hunger - drain, 0.25f) : p.Hunger - drain;
                ActionRequests.Broadcast(HitAction, p, 0, default(Vector3));
                Achievements.ReportTo(p, "inc", "ka_hit", 1);
                if (driver != null) Achievements.ReportTo(driver, "inc", "ka_driver_hits", 1);
                // Each hit cuts her speed to 55%, so 17 becomes 9.35.
                s.Speed *= 0.55f;
                // The hit doesn't end the hunt : she turns on her heel and goes back for the body.
                if (_relentless.Value && s.Driver < 0)
                {
                    _mode = Mode.Charge; _modeUntil = now + ChargeSeconds; s.Target = p.Index; _locked = p.Index;
                    s.HonkAt = now;
                }
                Log.Info($"[DemonCar] {p.PlayerData.Username} est renversé par la Ka Maudite.");
            });
        }

        // Fired at her : enough clear shots stall her (the wake-up doesn't count).
        static void ServerShot(CarState s, PlayerController shooter)
        {
            // Shots during the wake are ignored.
            if (s.Phase != CarState.Hunting && s.Phase != CarState.Stalled) return;
            Vector3 eye = shooter.transform.position + Vector3.up * 1.6f;
            Vector3 hit = s.Pos + Vector3.up * 0.8f;
            Vector3 delta = hit - eye;
            // She must be within 45 units and within 9° (a fifth of SightAngle) of the shooter's
            // flat facing.
            if (delta.magnitude > SightRange || Vector3.Angle(new Vector3(shooter.transform.forward.x, 0f, shooter.transform.forward.z), new Vector3(delta.x, 0f, delta.z)) > SightAngle * 0.2f) return;
            // The shot counts as blocked only when something that is not a player stands more than
            // 2.34 units (Length × 0.6) short of her centre, so hitting her own body still counts.
            if (Physics.Linecast(eye, hit, out RaycastHit cover, ~0, QueryTriggerInteraction.Ignore)
                && cover.distance < delta.magnitude - Length * 0.6f && cover.collider.GetComponentInParent<PlayerController>() == null) return;
            // The hit is played next to her, wherever the bullet ended up.
            ActionRequests.Broadcast(ShotAction, shooter, 0, hit);
            // A stalled car still shows the hit but does not count it toward the next stall.
            if (s.Phase != CarState.Hunting) return;
            s.Hits++;
            // The bullet count is at least 1. Reaching it stalls her for 10 s and resets the
            // count, and she wanders when the hunt resumes.
            if (s.Hits >= Mathf.Max(1, _bullets.Value))
            {
                s.Hits = 0; s.Phase = CarState.Stalled; s.StallUntil = Now(s) + StallSeconds;
                s.Charging = false; s.Target = -1; _mode = Mode.Wander;
                Achievements.ReportTo(shooter, "inc", "ka_stalled", 1);
                Log.Info($"[DemonCar] {shooter.PlayerData.Username} fait caler la Ka Maudite.");
            }
        }

        /// <summary>
        /// Horizontal distance, with height ignored.
        /// </summary>
        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>
        /// Called on a client. The server side is ServerDrive, which turns 1 back into true.
        /// </summary>
        internal static void RequestDrive(PlayerController local, bool on) { ActionRequests.Request(DriveAction, local, on ? 1 : 0, default(Vector3)); }
        /// <summary>
        /// Update drops back to the brain if these stop arriving for more than a second, so the
        /// client must keep sending them.
        /// </summary>
        internal static void SendInput(PlayerController local, float throttle, float steer, bool horn)
        { ActionRequests.Request(InputAction, local, 0, new Vector3(throttle, steer, horn ? 1f : 0f)); }
    }
}
