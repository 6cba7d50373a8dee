/*
 * Runs networked bat swarms as one MonoBehaviour. Where this peer has state authority over the
 * shared BatState, Think keeps one Brain per wanted swarm, moves it toward a waypoint or a target
 * player, applies hits, and writes position, mode, target, seed and bat count into the state every
 * frame. Every client reads that state in Show, rebuilds a Swarm of skinned bats whenever a slot's
 * seed changes, and animates them around a smoothed network centre. Shoo requests, gunshots and
 * smoke feed back into the brains, and hit broadcasts come back to OnHit for sound and a screen
 * veil. Install must run first, because every static handler reaches the component through
 * _instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using LycansMods.Shared;

namespace LycansMod.BatsMod
{
    /// <summary>
    /// Les nuées de chauves-souris d'Halloween, partagées en réseau.
    ///
    ///  - l'hôte décide : les nuées patrouillent entre des points de la carte,
    ///    piquent parfois sur un joueur et passent de temps en temps en BERSERK :
    ///    elles poursuivent les joueurs et griffent quiconque est à portée.
    ///  - tout le monde voit : chaque client reconstruit les nuées à partir de
    ///    l'état réseau (graine, position, humeur) et les anime localement.
    ///
    /// Pour les faire fuir : les chasser à la main, tirer, lancer une fumée,
    /// ou passer près d'une flamme.
    /// </summary>
    internal sealed class Bats : MonoBehaviour
    {
        /// <summary>
        /// Action keys used by Register, Broadcast and Request. Both ends must use the same string,
        /// or the hit and shoo messages are never matched.
        /// </summary>
        public const string HitAction = "bats.hit";
        public const string ShooAction = "bats.shoo";

        private const float ShooRange = 5.5f;          // mètres : claquer pour les chasser.
        private const float ShotRange = 18f;           // mètres : effarouchées par une balle.
        private const float SmokeRange = 10f;
        private const float Scale = 0.42f;             // une chauve-souris fait ~40 cm d'envergure.
        /// <summary>
        /// Used both for the wing bone positions in NewBat and for the bindposes in Skin, so
        /// vertices stay in place while the wings are at rest.
        /// </summary>
        private const float Hinge = 0.055f;            // pivot des ailes, écarté du centre : voir Skin.
        /// <summary>
        /// Compared in Strike with the distance from the brain position to a point 1.2 m above each
        /// player's feet.
        /// </summary>
        private const float HitRadius = 1.9f;          // mètres du corps : ce qu'elles frappent.

        /// <summary>
        /// Weather identifiers compared with WeatherHooks.Current in Wanted. Any of the three lets
        /// swarms fly even by day.
        /// </summary>
        private const int PumpkinNight = 110;
        private const int SpectralMist = 111;
        private const int AshRain = 113;

        /// <summary>
        /// Set by Install. The static hooks and console commands go through it and do nothing while
        /// it is null.
        /// </summary>
        private static Bats _instance;

        // Le mesh squeletté et sa variante détaillée pour les chauves-souris proches.
        private Mesh _mesh;
        /// <summary>
        /// When no detailed model is found, this holds the same mesh as _mesh, so Animate's swap
        /// then changes nothing.
        /// </summary>
        private Mesh _meshHq;
        private const float HqDistance = 15f;
        private Material _material;
        private Material _berserkMaterial;
        /// <summary>
        /// Set once Prepare cannot find the model. Show then stops retrying for the life of the
        /// component.
        /// </summary>
        private bool _failed;

        // Le voile affiché quand on est griffé.
        private UnityEngine.UI.Image _veil;
        /// <summary>
        /// Time.time until which UpdateVeil keeps flickering. OnHit moves it forward only for the
        /// local victim.
        /// </summary>
        private float _veilUntil;
        private bool _veilBerserk;

        // Chasser les chauves-souris à la main (ShooKey).
        private float _shooReady;
        /// <summary>
        /// Recomputed in every Update by LocalShoo and read by OnGUI.
        /// </summary>
        private bool _shooHint;
        private GUIStyle _hintStyle;

        /// <summary>
        /// Decision state for one swarm, kept only where Think runs. Its index in _brains is the
        /// slot it writes into BatState, and brains are only added or removed at the end, so the
        /// other slots keep their index.
        /// </summary>
        private sealed class Brain
        {
            public Vector3 Pos;
            public Vector3 Waypoint;
            public int Mode;              // 0 patrouille, 1 piqué, 2 berserk, 3 fuite
            /// <summary>
            /// Player Index of the current victim, or -1 when there is none.
            /// </summary>
            public int Target = -1;
            /// <summary>
            /// Drawn in NewBrain from 1 upward and sent over the network. Clients rebuild the
            /// swarm's bats from it, so each new brain gives a new look.
            /// </summary>
            public int Seed;
            public int Bats;
            public float ModeUntil;
            public float NextWaypoint;
            public float NextSwoop;
            public float NextBerserk;
            public float StunUntil;       // immobile jusque-là (repoussée)
            public int Shoos;             // repoussées de suite du berserk : la troisième le calme
            /// <summary>
            /// Time of the last hit per player Index. Strike uses it for a 3 s cooldown per player,
            /// and it is cleared whenever a berserk starts.
            /// </summary>
            public readonly Dictionary<int, float> LastHit = new Dictionary<int, float>();
        }

        // L'état réseau des nuées : écrit par l'hôte, lu par tous.
        // Vide tant qu'aucune session n'est en cours.
        private static BatState State =>
            ModNetworkHub.Carrier?.GetComponent<BatState>();

        /// <summary>
        /// Client-side visual of one bat: a root transform with two wing bones, plus fixed orbit
        /// parameters drawn from the swarm seed in Build.
        /// </summary>
        private sealed class Bat
        {
            public Transform Root;
            public Transform WingL;
            public Transform WingR;
            public SkinnedMeshRenderer Renderer;
            public float Phase;
            public float Radius;
            public float Height;
            public float Speed;
            public float Flap;
            public float Size;
            /// <summary>
            /// Previous animated position, used to derive a velocity for facing and banking.
            /// </summary>
            public Vector3 Last;
        }

        private sealed class Swarm
        {
            /// <summary>
            /// int.MinValue differs from any seed NewBrain draws, so the first Show for a slot
            /// always builds its bats.
            /// </summary>
            public int Seed = int.MinValue;
            /// <summary>
            /// -1 matches no mode, so the first comparison in Show applies the material, the audio
            /// pitch and the mode sound.
            /// </summary>
            public int Mode = -1;
            public GameObject Root;
            public readonly List<Bat> Bats = new List<Bat>();
            /// <summary>
            /// Smoothed copy of the network position. The bats orbit this point.
            /// </summary>
            public Vector3 Center;
            public float NextScreech;
            public AudioSource Flutter;
        }

        private readonly List<Brain> _brains = new List<Brain>();
        private readonly List<Swarm> _swarms = new List<Swarm>();
        private readonly List<Vector3> _waypoints = new List<Vector3>();
        /// <summary>
        /// MapID the waypoint cache was built for. -1 forces the first Waypoints call to rebuild.
        /// </summary>
        private int _waypointMap = -1;

        /// <summary>
        /// Each call adds another component and subscribes the shot and smoke hooks again, so it is
        /// meant to run once.
        /// </summary>
        public static void Install(GameObject host)
        {
            _instance = host.AddComponent<Bats>();

            // La griffe : le serveur tranche les dégâts puis diffuse aux joueurs,
            // qui jouent le cri et le voile ici.
            ActionRequests.Register(HitAction, (PlayerController victim, int berserk, Vector3 _) =>
                _instance?.OnHit(victim, berserk == 1));
            // The shoo request carries no payload. ServerShoo finds the nearest swarm from the
            // requesting player's position.
            ActionRequests.Register(ShooAction, (PlayerController player, int _, Vector3 __) =>
                _instance?.ServerShoo(player));

            // Chaque tir effarouche les nuées à portée ; une fumée aussi.
            On.PlayerController.Rpc_ShowShot += (orig, self) =>
            {
                // The original RPC runs first. Scare is called only where this peer has state
                // authority over the shooter, so each shot is handled by one peer.
                orig(self);
                if (self != null && self.HasStateAuthority && _instance != null)
                    _instance.Scare(self, self.transform.position, ShotRange);
            };

            On.SmokeItem.ItemTriggered += (orig, self) =>
            {
                orig(self);
                if (self == null || !self.HasStateAuthority || _instance == null) return;
                // The smoke's Owner is resolved to a player, so achievements go to that player and
                // the scare is centred on the player's position.
                PlayerController owner = PlayerRegistry.GetPlayer(self.Owner);
                if (owner != null) _instance.Scare(owner, owner.transform.position, SmokeRange);
            };
        }

        // --------------------------------------------------------- le cerveau

        private static bool Wanted()
        {
            // Swarms exist only when enabled, during Pregame or Play, and at night or under one of
            // the three weathers. In Halloween-only mode, any other season returns false.
            if (!Plugin.BatsOn || GameManager.State == null) return false;
            if (Plugin.OnlyHalloween && SeasonHooks.Current != SeasonHooks.Halloween) return false;

            GameState.EGameState s = GameManager.State.Current;
            if (s != GameState.EGameState.Pregame && s != GameState.EGameState.Play)
                return false;

            LightingManager lm = GameManager.LightingManager;
            // The lighting object must be spawned and valid before IsNight is read. Otherwise it
            // counts as day, and only the weather can allow swarms.
            bool night = lm != null && lm.Object != null && lm.Object.IsValid && lm.IsNight;
            int weather = WeatherHooks.Current;
            bool myWeather = weather == SpectralMist || weather == AshRain || weather == PumpkinNight;

            return night || myWeather;
        }

        /// <summary>
        /// Does nothing until a valid networked BatState exists. The authority then runs Think
        /// before Show, so its own view reads this frame's positions.
        /// </summary>
        private void Update()
        {
            BatState net = State;
            if (net == null || net.Object == null || !net.Object.IsValid) return;

            if (net.Object.HasStateAuthority) Think(net);
            Show(net);
            LocalShoo();
            UpdateVeil();
        }

        private void Think(BatState state)
        {
            // Target swarm count, clamped to the network capacity. It is 0 when conditions fail,
            // which makes the loops below drop every brain.
            int want = Wanted() ? Mathf.Clamp(Plugin.BatSwarms, 0, BatState.MaxSwarms) : 0;
            // Sans point de passage sur la carte, pas de nuée.
            if (want > 0 && !Waypoints()) want = 0;

            while (_brains.Count < want) _brains.Add(NewBrain());
            while (_brains.Count > want) _brains.RemoveAt(_brains.Count - 1);

            // Brain timers use this local Time.time clock, not the network simulation time that
            // Show animates with.
            float t = Time.time;
            bool play = GameManager.State.Current == GameState.EGameState.Play;

            for (int i = 0; i < _brains.Count; i++)
            {
                Brain b = _brains[i];
                Decide(b, t, play);

                // À portée d'une flamme, on quitte la route.
                Vector3? candle = LycansMods.Shared.CandleHooks.Nearest(b.Pos);
                // A nearby flame turns any brain that is not fleeing to Flee, berserk ones
                // included. Brains already fleeing are skipped, so their 6 s timer is not
                // restarted every frame.
                if (candle.HasValue && b.Mode != BatState.Flee) Flee(b, candle.Value, t);

                Vector3 to = b.Waypoint;
                // Speeds in metres per second: 5 patrolling, 14 fleeing, 11 swooping and 13 in
                // berserk. At 60 fps, a fleeing swarm covers about 0.23 m per frame.
                float speed = b.Mode == BatState.Flee ? 14f : 5f;
                // A target that has left the registry resolves to null, and the swarm then keeps
                // heading for its waypoint.
                PlayerController target = b.Target >= 0 ? Player(b.Target) : null;

                if ((b.Mode == BatState.Swoop || b.Mode == BatState.Berserk) && target != null)
                {
                    // Aims 1.5 m above the player's feet, so the swarm flies at head height.
                    to = target.transform.position + Vector3.up * 1.5f;
                    speed = b.Mode == BatState.Berserk ? 13f : 11f;
                }

                // While stunned after a berserk shoo, the swarm holds its position.
                if (!(t < b.StunUntil))     // sous le coup d'une repoussée : immobiles.
                    b.Pos = Vector3.MoveTowards(b.Pos, to, speed * Time.deltaTime);

                // Only swooping or berserk brains strike, never while stunned and only during
                // Play.
                if ((b.Mode == BatState.Swoop || b.Mode == BatState.Berserk) && play && !(t < b.StunUntil)) Strike(b, t);

                // Slot i of the network state mirrors brain i every frame, even when nothing
                // changed.
                state.Write(i, b.Pos, b.Mode, b.Target, b.Seed, b.Bats);
            }

            // Count is set only when it differs, so the networked value is not rewritten every
            // frame. Clients size their swarm lists from it.
            if (state.Count != _brains.Count) state.Count = _brains.Count;
        }

        private Brain NewBrain()
        {
            // A new brain starts at one random waypoint and heads to another. Its first swoop
            // comes after 15–40 s and its first berserk after NextBerserkDelay. The bat count is
            // clamped to 1–20, the same range Show uses.
            return new Brain
            {
                Seed = UnityEngine.Random.Range(1, int.MaxValue),
                Bats = Mathf.Clamp(Plugin.BatsPerSwarm, 1, 20),
                NextSwoop = Time.time + UnityEngine.Random.Range(15f, 40f),
                NextBerserk = Time.time + NextBerserkDelay(),
                Pos = RandomWaypoint(),
                Waypoint = RandomWaypoint(),
                NextWaypoint = Time.time + UnityEngine.Random.Range(8f, 16f),
            };
        }

        private static float NextBerserkDelay()
        {
            // Minutes from settings times a random factor of 0.5–1.5, never below 20 s. For
            // example, BerserkEvery = 4 gives 120–360 s, while 0 or a negative value gives exactly
            // 20 s.
            return Mathf.Max(20f, Plugin.BerserkEvery * 60f * UnityEngine.Random.Range(0.5f, 1.5f));
        }

        private void Decide(Brain b, float t, bool play)
        {
            // Fin d'humeur.
            if (b.Mode != BatState.Roam && (t >= b.ModeUntil || !play))
            {
                // Any timed mode expires at ModeUntil. Leaving Play drops every swarm back to
                // patrol at once, with a fresh waypoint.
                if (b.Mode == BatState.Berserk) Log.Info("[Bats] Nuée : fin du berserk.");
                b.Mode = BatState.Roam;
                b.Target = -1;
                b.Waypoint = RandomWaypoint();
                b.NextWaypoint = t + UnityEngine.Random.Range(8f, 16f);
            }

            // Roam is the only mode that can start a berserk or a swoop. A brain whose mode just
            // ended above can pick a new one in the same call.
            if (b.Mode == BatState.Roam)
            {
                // Patrouille libre : point de vol suivant.
                if (t >= b.NextWaypoint || Vector3.Distance(b.Pos, b.Waypoint) < 1.5f)
                {
                    // A new waypoint is picked once the old one is within 1.5 m or after 8–16 s,
                    // whichever comes first.
                    b.Waypoint = RandomWaypoint();
                    b.NextWaypoint = t + UnityEngine.Random.Range(8f, 16f);
                }

                if (!play) return;

                // Le berserk : sur le joueur le plus proche.
                if (Plugin.BerserkOn && t >= b.NextBerserk)
                {
                    // The next berserk is rescheduled even when no player is found, so an empty
                    // map does not retry every frame.
                    b.NextBerserk = t + NextBerserkDelay();
                    // Nearest skips dead players and anyone 999 m or farther away.
                    PlayerController victim = Nearest(b.Pos, -1, 999f);
                    if (victim != null)
                    {
                        b.Mode = BatState.Berserk;
                        b.Target = victim.Index;
                        b.ModeUntil = t + Plugin.BerserkDuration;
                        // Clearing LastHit lets the berserk strike players that an earlier swoop
                        // hit recently.
                        b.LastHit.Clear();
                        b.Shoos = 0;
                        Log.Info("[Bats] Une nuée passe en BERSERK (" + Plugin.BerserkDuration + " s).");
                        return;
                    }
                }

                // Berserk is checked before swoop and returns when it starts, so when both are due
                // the berserk wins and the swoop waits.
                if (Plugin.BatSwoops && t >= b.NextSwoop)
                {
                    b.NextSwoop = t + UnityEngine.Random.Range(25f, 55f);
                    // A swoop picks a random living player within 45 m, while a berserk takes the
                    // nearest. With nobody in range, the 25–55 s wait still restarts.
                    PlayerController victim = RandomNear(b.Pos, 45f);
                    if (victim != null)
                    {
                        b.Mode = BatState.Swoop;
                        b.Target = victim.Index;
                        // A swoop lasts at most 7 s. Strike cuts it short at its first hit.
                        b.ModeUntil = t + 7f;
                    }
                }

                return;
            }

            // En chasse : si la cible a disparu, on en reprend une.
            PlayerController target = Player(b.Target);
            // Only berserk retargets. A swooping brain keeps its Target until its time runs out.
            if (b.Mode == BatState.Berserk && (target == null || target.IsDead))
            {
                PlayerController next = Nearest(b.Pos, -1, 999f);
                b.Target = next != null ? next.Index : -1;
            }
        }

        private void Strike(Brain b, float t)
        {
            // Checks every registered player against HitRadius. Damage comes from
            // Plugin.ServerBatHit; the broadcast only adds effects, and it is sent only when
            // BatImpact is at least 1.
            PlayerRegistry.ForEach(p =>
            {
                // Un piqué déjà porté (ModeUntil ramené à t) ne frappe personne d'autre.
                if (p == null || p.IsDead || (b.Mode == BatState.Swoop && b.ModeUntil <= t)) return;
                // Example: a swarm 1.5 m to the side of a player, at 1.2 m above the feet, is 1.5
                // m away and hits. At 2 m to the side it misses.
                if (Vector3.Distance(p.transform.position + Vector3.up * 1.2f, b.Pos) > HitRadius) return;

                float last;
                // This swarm can hit each player at most once every 3 s.
                if (b.LastHit.TryGetValue(p.Index, out last) && t - last < 3f) return;

                b.LastHit[p.Index] = t;
                bool berserk = b.Mode == BatState.Berserk;
                Plugin.ServerBatHit(p, berserk);
                if (Plugin.BatImpact >= 1)
                    ActionRequests.Broadcast(HitAction, p, berserk ? 1 : 0, Vector3.zero);

                // A swoop ends right after its first hit. Setting ModeUntil to t makes the guard
                // at the top skip the remaining players in this same ForEach, and Decide returns
                // the brain to patrol next frame.
                if (!berserk)
                {
                    // Un piqué, c'est un coup : la nuée repart.
                    b.ModeUntil = t;
                    return;
                }

                // La nuée berserk passe au joueur le plus proche après celui qu'elle vient de griffer.
                PlayerController next = Nearest(b.Pos, p.Index, 999f);
                // Berserk moves to the nearest other living player. With nobody else around, it
                // keeps its victim, and the 3 s cooldown then spaces out the hits.
                if (next != null) b.Target = next.Index;
            });
        }

        // ------------------------------------------------- les repousser à la main

        // Chasser la nuée la plus proche. Le berserk ne tombe pas en un coup :
        // trois claques de suite, puis il s'envole effarouché.
        private void ServerShoo(PlayerController player)
        {
            // The requester must be alive, and this peer must hold brains, for anything to happen.
            if (player == null || player.IsDead || _brains.Count == 0) return;

            Brain best = null;
            // Only a swarm within 7 m of a point 1.4 m above the player can be picked, and the
            // closest one wins.
            float bestD = 7f;
            foreach (Brain n in _brains)
            {
                float d = Vector3.Distance(n.Pos, player.transform.position + Vector3.up * 1.4f);
                if (d < bestD) { bestD = d; best = n; }
            }
            if (best == null) return;

            // La claque, vue de tout le monde.
            CustomAnimations.Play(player, "punching");

            float t = Time.time;
            // A berserk swarm is pushed 4 m horizontally away from the player and 1.5 m up, then
            // stunned for 1.5 s. Only the third shoo in a row falls through to Flee.
            if (best.Mode == BatState.Berserk)
            {
                best.Shoos++;
                Vector3 away = best.Pos - player.transform.position;
                away.y = 0f;
                // When the swarm is straight above the player, the horizontal direction is almost
                // zero, so Vector3.forward is used instead of normalising a tiny vector.
                best.Pos += (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 4f + Vector3.up * 1.5f;
                best.StunUntil = t + 1.5f;
                if (best.Shoos < 3)
                {
                    Log.Info("[Bats] Nuée berserk repoussée (" + best.Shoos + "/3) par " + player.PlayerData.Username + ".");
                    return;
                }
                Achievements.ReportTo(player, "inc", "berserk_stopped", 1L);
                Log.Info("[Bats] Berserk calmé par " + player.PlayerData.Username + ".");
            }
            // A swarm that is not berserk flees on the first shoo.
            Flee(best, player.transform.position, t);
            Achievements.ReportTo(player, "inc", "bats_shooed", 1L);
        }

        private void Scare(PlayerController by, Vector3 at, float range)
        {
            float t = Time.time;
            foreach (Brain b in _brains)
            {
                // Swarms already fleeing are skipped, so a shot does not renew their flight or
                // count again for achievements.
                if (b.Mode == BatState.Flee) continue;
                if (Vector3.Distance(b.Pos, at) > range) continue;
                // A berserk swarm flees at once from a shot or smoke, unlike a hand shoo, which
                // needs three.
                if (b.Mode == BatState.Berserk) Achievements.ReportTo(by, "inc", "berserk_stopped", 1L);
                Flee(b, at, t);
                Achievements.ReportTo(by, "inc", "bats_shooed", 1L);
            }
        }

        private void Flee(Brain b, Vector3 from, float t)
        {
            b.Mode = BatState.Flee;
            b.Target = -1;
            b.Shoos = 0;                   // les repoussées du berserk ne traînent jamais dans le suivant
            b.ModeUntil = t + 6f;
            b.NextSwoop = t + 40f;         // un peu de calme avant le prochain piqué.

            // Le point de fuite le plus éloigné de la source (parmi quelques tirages).
            Vector3 far = RandomWaypoint();
            // Seven random waypoints are drawn, and the one farthest from the source is kept, so
            // the flight leads away without scanning the whole list.
            for (int i = 0; i < 6; i++)
            {
                Vector3 wp = RandomWaypoint();
                if (Vector3.Distance(wp, from) > Vector3.Distance(far, from)) far = wp;
            }
            b.Waypoint = far;
        }

        // ------------------------------------------------------------- la vue

        private void Show(BatState state)
        {
            // The slot count comes from the network. Meshes are prepared the first time at least
            // one swarm is needed, and nothing is shown if preparation failed.
            int want = Mathf.Clamp(state.Count, 0, BatState.MaxSwarms);
            if (want > 0 && _mesh == null && (_failed || !Prepare())) return;

            while (_swarms.Count < want) _swarms.Add(new Swarm { Root = new GameObject("LycansBats") });
            while (_swarms.Count > want)
            {
                // Destroying the root also destroys its bats and its flutter source.
                Destroy(_swarms[_swarms.Count - 1].Root);
                _swarms.RemoveAt(_swarms.Count - 1);
            }

            // Animation uses the runner's simulation time when it is available, so all peers share
            // one clock. Time.time is the fallback.
            float time = state.Object != null && state.Object.Runner != null
                ? state.Object.Runner.SimulationTime
                : Time.time;
            Camera view = View();

            for (int n = 0; n < want; n++)
            {
                Swarm s = _swarms[n];
                int seed = state.Seed(n);
                int mode = state.Mode(n);

                // A changed seed means a new brain now owns this slot, so the bats are rebuilt.
                // The same seed gives the same bats on every client.
                if (seed != s.Seed) Build(s, seed, Mathf.Clamp(state.Bats(n), 1, 20), state.Position(n));

                // On suit la position réseau en douceur ; au-delà de 25 m, on y saute.
                Vector3 netPosition = state.Position(n);
                // The smoothing factor is 1 − e^(−8·dt). At 60 fps, about 0.125 of the gap closes
                // each frame. A jump above 25 m, such as a new brain, snaps instead.
                s.Center = Vector3.Distance(s.Center, netPosition) > 25f
                    ? netPosition
                    : Vector3.Lerp(s.Center, netPosition, 1f - Mathf.Exp(-Time.deltaTime * 8f));
                s.Root.transform.position = s.Center;

                // Mode effects run only on a change, so each mode sound plays once per transition.
                if (mode != s.Mode)
                {
                    s.Mode = mode;
                    // Seul le matériau suit l'humeur : le maillage reste partagé.
                    foreach (Bat b in s.Bats)
                        b.Renderer.sharedMaterial = mode == BatState.Berserk ? _berserkMaterial : _material;

                    if (s.Flutter != null)
                    {
                        s.Flutter.pitch = mode == BatState.Berserk ? 1.35f : 1f;
                        s.Flutter.volume = mode == BatState.Berserk ? 0.8f : 0.45f;
                    }

                    if (mode == BatState.Berserk) AudioManager.PlayPosition("BAT_BERSERK", s.Center, AudioManager.MixerTarget.SFX, 45f, 1f);
                    else if (mode == BatState.Flee) AudioManager.PlayPosition("BAT_FLEE", s.Center, AudioManager.MixerTarget.SFX, 40f, 0.9f);
                }

                Animate(s, time, mode);

                // Le cri de la nuée : plus souvent en berserk, et seulement à portée d'oreille.
                if (Time.time >= s.NextScreech)
                {
                    // Berserk screeches every 1.2–2.5 s and other modes every 5–12 s. The timer
                    // advances even when the camera is 32 m or more away and nothing plays.
                    s.NextScreech = Time.time + (mode == BatState.Berserk
                        ? UnityEngine.Random.Range(1.2f, 2.5f)
                        : UnityEngine.Random.Range(5f, 12f));
                    if (view != null && Vector3.Distance(s.Center, view.transform.position) < 32f)
                        AudioManager.PlayPosition(mode == BatState.Berserk ? "BAT_BERSERK" : "BAT_SCREECH", s.Center,
                            AudioManager.MixerTarget.SFX, 30f, mode == BatState.Berserk ? 0.8f : 0.45f);
                }
            }
        }

        private void Animate(Swarm s, float time, int mode)
        {
            // Rayon d'errance et rapidité des battements selon l'humeur.
            float spread = mode == BatState.Flee ? 1.9f : (mode == BatState.Swoop ? 0.35f : (mode == BatState.Roam ? 1f : 0.55f));
            // Orbit scale is 1.9 fleeing, 1 roaming, 0.35 swooping and 0.55 in berserk. Orbit
            // speed and wingbeat rise by 1.5 fleeing and 1.6 in berserk.
            float flutter = mode == BatState.Flee ? 1.5f : (mode == BatState.Berserk ? 1.6f : 1f);
            Camera view = View();
            // Without a camera, distances are measured from the swarm centre, which selects the
            // detailed mesh.
            Vector3 eye = view != null ? view.transform.position : s.Center;

            foreach (Bat b in s.Bats)
            {
                // De près la variante détaillée, au loin la légère ; entre les deux,
                // on garde l'actuelle pour ne pas clignoter à la frontière.
                float d2 = (b.Root.position - eye).sqrMagnitude;
                // Below 15 m the detailed mesh is used, beyond 18 m the light one, and in between
                // the current mesh stays.
                Mesh want = d2 < 15f * 15f ? _meshHq : (d2 > 18f * 18f ? _mesh : b.Renderer.sharedMesh);
                if (b.Renderer.sharedMesh != want) b.Renderer.sharedMesh = want;

                // Each bat orbits on its own ellipse of radius, height and phase. Negative speeds
                // from Build make some bats circle the other way.
                float a = (time * b.Speed * flutter) + b.Phase;
                Vector3 offset = new Vector3(
                    Mathf.Cos(a) * b.Radius,
                    Mathf.Sin(a * 1.7f + b.Phase) * b.Height,
                    Mathf.Sin(a) * b.Radius * 0.8f) * spread;
                Vector3 wanted = s.Center + offset;

                // Velocity comes from the change of the target point. dt is floored at 1 ms to
                // avoid dividing by zero.
                Vector3 velocity = (wanted - b.Last) / Mathf.Max(Time.deltaTime, 0.001f);
                b.Last = wanted;
                b.Root.position = wanted;

                if (velocity.sqrMagnitude > 0.01f)
                {
                    // orienté dans le sens du vol, penchant un peu dans le virage.
                    Quaternion target = Quaternion.LookRotation(velocity.normalized, Vector3.up);
                    // Bank comes from the turn direction: the cross of facing and velocity,
                    // projected on up, scaled by 60 and clamped to ±45 degrees.
                    float bank = Mathf.Clamp(Vector3.Dot(Vector3.Cross(b.Root.forward, velocity.normalized), Vector3.up) * 60f, -45f, 45f);
                    // Slerp at 10·dt eases toward the banked heading instead of snapping to it.
                    b.Root.rotation = Quaternion.Slerp(b.Root.rotation, target * Quaternion.Euler(0f, 0f, -bank), 10f * Time.deltaTime);
                }

                // les ailes : battement asymétrique, la remontée plus courte que la descente.
                float wave = Mathf.Sin(time * b.Flap * flutter + b.Phase * 3f);
                // The positive half of the sine is scaled by 58 and the negative half by 0.8·58,
                // then 8 is added, so the wings swing from +66 to −38.4 degrees.
                float beat = (wave > 0f ? wave : wave * 0.8f) * 58f + 8f;
                b.WingR.localRotation = Quaternion.Euler(0f, 0f, beat);
                // Mirrored angles keep the two wings symmetric.
                b.WingL.localRotation = Quaternion.Euler(0f, 0f, -beat);
            }
        }

        private void Build(Swarm s, int seed, int count, Vector3 at)
        {
            // A rebuild keeps the swarm root and its AudioSource and only replaces the bat
            // objects.
            foreach (Bat b in s.Bats)
                if (b.Root != null) Destroy(b.Root.gameObject);
            s.Bats.Clear();
            s.Seed = seed;
            // Resetting Mode makes the next comparison in Show reapply the material to the new
            // bats.
            s.Mode = -1;
            s.Center = at;

            // System.Random seeded with the network seed gives every client the same sequence. The
            // draws below must keep their order for clients to agree.
            var rng = new System.Random(seed);
            Func<float, float, float> R = (min, max) => min + (float)rng.NextDouble() * (max - min);

            for (int i = 0; i < count; i++)
            {
                s.Bats.Add(NewBat(s.Root.transform,
                    size: R(0.85f, 1.15f), phase: R(0f, 6.28f),
                    radius: R(1.2f, 3.6f), height: R(0.4f, 1.4f),
                    speed: R(1.4f, 2.6f) * (rng.NextDouble() < 0.5 ? -1f : 1f),
                    flap: R(16f, 22f)));
            }

            // The flutter loop is added once per swarm. When the clip is missing, the AudioSource
            // stays silent.
            if (s.Flutter == null)
            {
                s.Flutter = s.Root.AddComponent<AudioSource>();
                AudioClip flut = Clip("BAT_FLUTTER");
                if (flut != null)
                {
                    s.Flutter.clip = flut;
                    s.Flutter.loop = true;
                    s.Flutter.spatialBlend = 1f;
                    s.Flutter.rolloffMode = AudioRolloffMode.Linear;
                    s.Flutter.minDistance = 2f;
                    // Linear falloff between 2 m and 26 m from the swarm.
                    s.Flutter.maxDistance = 26f;
                    s.Flutter.volume = 0.45f;
                    s.Flutter.outputAudioMixerGroup = AudioManager.Instance != null
                        ? AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.SFX) : null;
                    s.Flutter.Play();
                }
            }
        }

        private Bat NewBat(Transform parent, float size, float phase, float radius, float height, float speed, float flap)
        {
            var root = new GameObject("Bat").transform;
            root.SetParent(parent, false);
            // At size 1 the root scale is 0.42. The size factor varies each bat by up to ±15%.
            root.localScale = Vector3.one * Scale * size;

            // Les pivots AVANT le mesh : le skin se fait sur leurs index de bone.
            Transform wingL = new GameObject("WingL").transform;
            wingL.SetParent(root, false);
            wingL.localPosition = new Vector3(-Hinge, 0f, 0f);
            Transform wingR = new GameObject("WingR").transform;
            wingR.SetParent(root, false);
            wingR.localPosition = new Vector3(Hinge, 0f, 0f);

            SkinnedMeshRenderer skin = root.gameObject.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = _mesh;
            skin.sharedMaterial = _material;
            // 0 corps, 1 pivot gauche (x < 0), 2 pivot droit — ordre de Skin().
            skin.bones = new[] { root, wingL, wingR };
            skin.rootBone = root;
            skin.updateWhenOffscreen = false;
            // Les os bougent tout seuls : on fixe une boîte englobante.
            skin.localBounds = new Bounds(Vector3.zero, new Vector3(1.4f, 1.2f, 0.8f));
            skin.shadowCastingMode = ShadowCastingMode.Off;

            return new Bat { Root = root, WingL = wingL, WingR = wingR, Renderer = skin,
                             Phase = phase, Radius = radius, Height = height, Speed = speed, Flap = flap, Size = size };
        }

        private bool Prepare()
        {
            Mesh bat = Models.Mesh("halloween_bat");
            // A missing model marks the failure for good, so Show stops calling Prepare.
            if (bat == null) { _failed = true; return false; }

            // Chaque corps est un SkinnedMeshRenderer à trois os (corps et deux ailes) :
            // un seul mesh partagé par toutes les bêtes.
            _mesh = Skin(bat, "halloween_bat (skinned)");
            Mesh hq = Models.Mesh("halloween_bat_hq");
            _meshHq = hq != null ? Skin(hq, "halloween_bat_hq (skinned)") : _mesh;
            _material = Models.Material("halloween_bat", 0.35f);
            // La variante berserk : teintée de rouge et émissive.
            _berserkMaterial = new Material(_material) { name = "halloween_bat (berserk)" };
            _berserkMaterial.SetColor("_BaseColor", new Color(1f, 0.45f, 0.45f));
            _berserkMaterial.EnableKeyword("_EMISSION");
            _berserkMaterial.SetColor("_EmissionColor", new Color(0.9f, 0.05f, 0.02f) * 1.6f);
            Log.Info("[Bats] Chauves-souris prêtes.");
            return true;
        }

        // Chasser : le client demande, le serveur tranche (portée, humeur), la vue suit.
        private void LocalShoo()
        {
            // Cleared first, so the hint disappears whenever a check below fails.
            _shooHint = false;

            PlayerController self = PlayerController.Local;
            if (self == null || self.Object == null || !self.Object.IsValid || self.IsDead
                || _swarms.Count == 0 || GameManager.State.Current != GameState.EGameState.Play)
                return;

            // L'indice ne s'affiche que près d'une nuée.
            Vector3 at = self.transform.position + Vector3.up * 1.4f;
            // Uses the smoothed client-side swarm centres, since brains are filled only where
            // Think runs.
            bool near = false;
            foreach (Swarm s in _swarms)
                if (Vector3.Distance(s.Center, at) <= ShooRange) { near = true; break; }
            if (!near) return;

            _shooHint = true;
            // The press is only a request. The handler decides which swarm, if any, reacts.
            if (Input.GetKeyDown(Plugin.ShooKey) && Time.time >= _shooReady)
            {
                _shooReady = Time.time + 0.8f;
                ActionRequests.Request(ShooAction, self, 0, Vector3.zero);
            }
        }

        private void OnGUI()
        {
            if (!_shooHint) return;
            // The style is built once, with the font scaled to screen height: a 1080 px screen
            // gives size 24.
            if (_hintStyle == null)
                _hintStyle = new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(Screen.height / 45f), fontStyle = FontStyle.Bold, richText = true };

            // A full-width band 62% down the screen and 5% of its height tall.
            Rect r = new Rect(0f, Screen.height * 0.62f, Screen.width, Screen.height * 0.05f);
            string text = "<color=#e4bd75>[" + Plugin.ShooKey + "]</color> Chasser les chauves-souris";
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            // A plain-text copy drawn 2 px lower and to the right in translucent black sits behind
            // the coloured label as a shadow.
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), "[" + Plugin.ShooKey + "] Chasser les chauves-souris", _hintStyle);
            GUI.color = Color.white;
            GUI.Label(r, text, _hintStyle);
        }

        // Le coup reçu : cri et voile bref.
        private void OnHit(PlayerController victim, bool berserk)
        {
            if (victim == null) return;

            // Integer Range excludes its upper bound, so this picks one of BAT_ATTACK1 to
            // BAT_ATTACK5.
            string attack = "BAT_ATTACK" + UnityEngine.Random.Range(1, 6);
            // Only the local victim hears the hit without position and gets the veil. Others hear
            // it in 3D at the victim's head.
            if (victim == PlayerController.Local)
            {
                AudioManager.Play(attack, AudioManager.MixerTarget.SFX, 1f, 1f);
                AudioManager.Play(berserk ? "BAT_BERSERK" : "BAT_SCREECH", AudioManager.MixerTarget.SFX, 0.7f, 1f);
                _veilUntil = Time.time + (berserk ? 1.2f : 0.9f);
                _veilBerserk = berserk;
            }
            else
            {
                AudioManager.PlayPosition(attack, victim.transform.position + Vector3.up * 1.5f,
                    AudioManager.MixerTarget.SFX, 25f, 0.8f);
            }
        }

        // Le voile : un scintillement sombre (rouge en berserk) qui s'éteint.
        private void UpdateVeil()
        {
            float left = _veilUntil - Time.time;
            // When time runs out, the veil is cleared once and then left alone.
            if (left <= 0f)
            {
                if (_veil != null && _veil.color.a > 0f) _veil.color = Color.clear;
                return;
            }

            // The overlay canvas is made on first use and kept across scene loads. Sorting order
            // 900 draws it above lower-ordered canvases, and raycastTarget off lets clicks pass
            // through.
            if (_veil == null)
            {
                var go = new GameObject("LycansBatVeil");
                UnityEngine.Object.DontDestroyOnLoad(go);
                Canvas canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 900;
                _veil = new GameObject("Veil").AddComponent<UnityEngine.UI.Image>();
                _veil.transform.SetParent(go.transform, false);
                _veil.raycastTarget = false;
                RectTransform rt = _veil.rectTransform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }

            // The |sin(38t)| flicker fades linearly over the last 0.9 s: with 0.45 s left, the
            // peak alpha is half. A 1.2 s berserk veil stays at full strength for its first 0.3 s.
            float strength = Mathf.Abs(Mathf.Sin(Time.time * 38f)) * Mathf.Clamp01(left / 0.9f);
            _veil.color = _veilBerserk
                ? new Color(0.25f, 0f, 0f, 0.6f * strength)
                : new Color(0.02f, 0.01f, 0.02f, 0.55f * strength);
        }

        private static AudioClip Clip(string key)
        {
            AudioManager.AudioBank bank = AudioManager.Instance != null ? AudioManager.Instance.soundBank : null;
            // Returns null when the audio manager, its bank or the key is missing.
            return bank != null && bank.dictionary != null && bank.dictionary.TryGetValue(key, out AudioClip clip) ? clip : null;
        }

        // La caméra du joueur local si elle est active, sinon la caméra principale.
        private static Camera View()
        {
            PlayerController local = PlayerController.Local;
            Camera cam = local != null && local.LocalCameraHandler != null ? local.LocalCameraHandler.LocalCamera : null;
            return cam != null && cam.isActiveAndEnabled ? cam : Camera.main;
        }

        // --------------------------- les maillages : partagés, squelettés

        // Le corps et ses pivots d'aile : la géométrie passe progressivement du corps
        // à l'aile entre |x| = 0.045 et |x| = 0.145.
        private static Mesh Skin(Mesh source, string name)
        {
            // Works on a copy, so the source model stays unchanged.
            Mesh m = UnityEngine.Object.Instantiate(source);
            m.name = name;
            Vector3[] v = m.vertices;
            BoneWeight[] bw = new BoneWeight[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // Wing weight is 0 for |x| up to 0.045 and 1 from 0.145, smoothed in between. At
                // |x| = 0.095 it is 0.5.
                float w = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.045f, 0.145f, Mathf.Abs(v[i].x)));
                bw[i] = new BoneWeight
                {
                    boneIndex0 = 0, weight0 = 1f - w,
                    boneIndex1 = v[i].x < 0f ? 1 : 2, weight1 = w,
                };
            }
            // Bone order must match NewBat's bones array: 0 body, 1 left wing for negative x, 2
            // right wing.
            m.boneWeights = bw;
            // Bindposes : inverses des os posés au pivot de leur aile.
            m.bindposes = new[] { Matrix4x4.identity, Matrix4x4.Translate(new Vector3(Hinge, 0f, 0f)), Matrix4x4.Translate(new Vector3(-Hinge, 0f, 0f)) };
            return m;
        }

        // --------------------------- publics (console)

        public static void SwoopNow()
        {
            // Console command acting on the first brain only. It does nothing without brains, so
            // it has effect only where Think runs.
            if (_instance == null || _instance._brains.Count == 0) return;
            Brain b = _instance._brains[0];
            PlayerController victim = Nearest(b.Pos, -1, 999f);
            if (victim == null) return;
            b.Mode = BatState.Swoop;
            b.Target = victim.Index;
            b.ModeUntil = Time.time + 7f;
        }

        public static void BerserkNow()
        {
            // Starts a berserk the same way Decide does, but does not reschedule NextBerserk.
            if (_instance == null || _instance._brains.Count == 0) return;
            Brain b = _instance._brains[0];
            PlayerController victim = Nearest(b.Pos, -1, 999f);
            if (victim == null) return;
            b.Mode = BatState.Berserk;
            b.Target = victim.Index;
            b.ModeUntil = Time.time + Plugin.BerserkDuration;
            b.LastHit.Clear();
            b.Shoos = 0;
        }

        // --------------------------- utilitaires

        private static PlayerController Player(int index)
        {
            // Linear scan of the registry. It returns the first player with that Index, dead or
            // alive.
            if (index < 0) return null;
            PlayerController found = null;
            PlayerRegistry.ForEach(p =>
            {
                if (found == null && p != null && p.Index == index) found = p;
            });
            return found;
        }

        private static PlayerController Nearest(Vector3 from, int except, float max)
        {
            PlayerController best = null;
            // Starting bestD at max makes max an exclusive limit. except skips one Index.
            float bestD = max;
            PlayerRegistry.ForEach(p =>
            {
                if (p == null || p.IsDead || p.Index == except) return;
                float d = Vector3.Distance(p.transform.position, from);
                if (d < bestD) { bestD = d; best = p; }
            });
            return best;
        }

        private static PlayerController RandomNear(Vector3 from, float max)
        {
            // Collects every living player closer than max and returns one at random, or null when
            // the list is empty.
            List<PlayerController> list = new List<PlayerController>();
            PlayerRegistry.ForEach(p =>
            {
                if (p != null && !p.IsDead && Vector3.Distance(p.transform.position, from) < max) list.Add(p);
            });
            return list.Count > 0 ? list[UnityEngine.Random.Range(0, list.Count)] : null;
        }

        // Les points de passage : les emplacements de butin de la carte courante,
        // à défaut la position des joueurs.
        private bool Waypoints()
        {
            // Map 0 is used when the game manager is not valid, and loot from every map is then
            // accepted.
            int map = GameManager.Instance != null && GameManager.Instance.Object != null && GameManager.Instance.Object.IsValid
                ? GameManager.Instance.MapID
                : 0;
            // The list is cached per map. An empty list is rebuilt on every call.
            if (map == _waypointMap && _waypoints.Count != 0) return true;
            _waypointMap = map;
            _waypoints.Clear();

            // FindObjectsOfType scans the scene, so this runs only when the map changes or no
            // waypoint was found yet.
            foreach (Loot loot in UnityEngine.Object.FindObjectsOfType<Loot>())
            {
                if (loot == null) continue;
                if (map != 0 && loot.GetMapID() != map) continue;
                _waypoints.Add(loot.transform.position);
            }

            // The fallback uses the players' positions at this moment, kept until the map changes.
            if (_waypoints.Count == 0)
                PlayerRegistry.ForEach(p =>
                {
                    if (p != null) _waypoints.Add(p.transform.position);
                });

            return _waypoints.Count > 0;
        }

        private Vector3 RandomWaypoint()
        {
            // Reached only with no waypoints, and returns a point 20 m above the origin.
            if (_waypoints.Count == 0) return Vector3.up * 20f;
            Vector3 p = _waypoints[UnityEngine.Random.Range(0, _waypoints.Count)]
                        + new Vector3(UnityEngine.Random.Range(-8f, 8f), 0f, UnityEngine.Random.Range(-8f, 8f));

            // Posée sur la surface, puis volant haut.
            float floor = p.y;
            // Casts down from 60 m above for up to 140 m against all layers, ignoring triggers, so
            // ground up to 80 m below the point is found. Without a hit, the point's own height is
            // the floor.
            if (Physics.Raycast(p + Vector3.up * 60f, Vector3.down, out RaycastHit hit, 140f, ~0, QueryTriggerInteraction.Ignore))
                floor = hit.point.y;
            // Flight height is 7–15 m above that floor.
            p.y = floor + UnityEngine.Random.Range(7f, 15f);
            return p;
        }
    }
}
