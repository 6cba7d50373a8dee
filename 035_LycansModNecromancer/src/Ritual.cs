/*
 * Runs a host-only ritual in which one villager may become the Necromancer, sacrifice a victim
 * inside a chosen circle to make them the Beast, and then keep a throwable knife. RoundStart rolls
 * the chance, picks the Necromancer and a circle (PickCircle and FloorUnder), and moves him to the
 * nearest spawn. HostUpdate is the per-tick driver: it fails a pending ritual at the first
 * meeting, forces midnight, and runs CinematicUpdate, the blood clock or KnifeUpdate depending on
 * the phase. Sacrifice, kills, eating and damage all change the networked NecroState, while
 * cooldowns, bite counts, cinematic flags and knife velocity stay in static fields that RoundStart
 * and Sacrifice reset. Decide ends the game once only the Necromancer and the Beast are alive.
 */
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.Necromancer
{
    /// <summary>The whole mod, host-side. At round start a villager may become the Necromancer,
    /// and a sacrifice circle is picked on the map. Before the first meeting he may sacrifice a
    /// victim standing inside the circle: the victim becomes the Beast and a cinematic plays
    /// while night falls. Then kills and corpses feed the Beast's clock, and the Necromancer
    /// holds a knife (stab, or throw it and pick it back). Both die when the clock runs out.
    /// Phases: 0 idle, 1 circle open, 2 hunt, 3 sacrifice missed, 4 after the Beast, 5 cinematic.
    /// </summary>
    internal static class Ritual
    {
        /// <summary>
        /// BulletDamage is also the amount a hunt kill heals the Beast in OnCampKill, capped at
        /// MaxHp: at 150 HP a kill brings it to 200, not 217.
        /// </summary>
        public const int BulletDamage = 67;
        public const int WolfDamage = 40;
        public const int PunchDamage = 10;
        /// <summary>
        /// BeastSpeed slows the Beast at 133 and 66 HP, roughly two thirds and one third of this
        /// maximum.
        /// </summary>
        public const int MaxHp = 200;
        /// <summary>
        /// A horizontal radius, measured with Flat; height inside the circle is checked separately
        /// against 2.5 m in WhyNotSacrifice.
        /// </summary>
        public const float CircleRadius = 2.6f;
        /// <summary>
        /// Both reaches get 0.6 m of slack where they are checked, so the real limits are 3.6 m for
        /// a sacrifice and 3.2 m for a stab.
        /// </summary>
        public const float SacrificeReach = 3f;
        public const float StabReach = 2.6f;
        /// <summary>
        /// Initial knife speed along the throw direction; KnifeUpdate adds a downward pull of 6 per
        /// second squared on every tick, and stops the knife once its summed path passes
        /// KnifeRange.
        /// </summary>
        public const float KnifeSpeed = 24f;
        public const float KnifeRange = 40f;

        /// <summary>
        /// Maps a cooldown key to the Time.time at which it frees up again. Keys in use are 1000
        /// plus the Beast's index for eating, 2000 for stabbing and 2001 for throwing. RoundStart
        /// and Sacrifice clear it.
        /// </summary>
        private static readonly Dictionary<int, float> Cooldowns = new Dictionary<int, float>();
        /// <summary>
        /// Bites taken from each corpse, keyed by player index and capped by Plugin.BitesPerCorpse;
        /// only RoundStart clears it, so the counts last the whole round.
        /// </summary>
        private static readonly Dictionary<int, int> Eaten = new Dictionary<int, int>();
        /// <summary>
        /// Set when Sacrifice starts a regular night; HostUpdate waits until night is fully in,
        /// with no transition running, then jumps TimeOfDay to 0 once.
        /// </summary>
        private static bool _midnightPending;
        // Cinematic steps: the Necromancer punches, prays, then stops.
        private static bool _stabbed, _prayed, _amen;

        // The knife, shared with the client by NecroState (0 at hand, 1 in the air, 2 planted).
        private static Vector3 _knifeVelocity;
        /// <summary>
        /// Velocity and summed path length exist only on the host; the knife's position and
        /// direction travel through NecroState. Throw resets both.
        /// </summary>
        private static float _knifeTravel;

        /// <summary>
        /// Looked up anew on each access; it is null when there is no carrier or no NecroState on
        /// it, which is why every caller checks it.
        /// </summary>
        public static NecroState State => ModNetworkHub.Carrier?.GetComponent<NecroState>();

        /// <summary>
        /// True only where this instance has state authority over the NecroState object; every
        /// method that writes state returns early otherwise, so calls on clients change nothing.
        /// </summary>
        public static bool Host(NecroState s)
        {
            return s != null && s.Object != null && s.Object.IsValid && s.Object.HasStateAuthority;
        }

        /// <summary>
        /// Using the runner's simulation time keeps every stored timestamp (BloodUntil, CineStart,
        /// KnifeReturnAt, the slows) on one clock; Time.time is the fallback when there is no state
        /// or runner.
        /// </summary>
        public static float Now(NecroState s)
        {
            return s != null && s.Runner != null ? s.Runner.SimulationTime : Time.time;
        }

        /// <summary>Back to normal: no Necromancer, no Beast, no knife.</summary>
        public static void Reset()
        {
            NecroState s = State;
            if (!Host(s))
            {
                return;
            }

            // Roles go back to Villager before the indexes are cleared, since after the clear
            // nothing records who held them.
            if (s.Necro >= 0)
            {
                ExtendedRoles.Set(s.Necro, ExtendedRole.Villager);
            }

            if (s.Beast >= 0)
            {
                ExtendedRoles.Set(s.Beast, ExtendedRole.Villager);
            }

            s.Phase = NecroState.None;
            s.Necro = s.Beast = -1;
            s.Knife = NecroState.KnifeHeld;
            // Cooldowns, bite counts, BeastHp and the circle are left untouched here; RoundStart
            // resets all of them except the circle.
            _midnightPending = false;
        }

        /// <summary>Round start (host): maybe picks a villager as Necromancer and a circle for
        /// him, then places him at the starting point nearest to it.</summary>
        public static void RoundStart()
        {
            NecroState s = State;
            if (!Host(s))
            {
                return;
            }

            // The reset comes before the chance roll, so a round without a Necromancer still
            // starts idle, with full Beast HP and no knife slows.
            s.Phase = NecroState.None;
            s.Beast = s.Necro = -1;
            s.BeastHp = MaxHp;
            s.Knife = NecroState.KnifeHeld;
            // Clears the knife slow of every player slot.
            for (int k = 0; k < NecroState.MaxPlayers; k++)
            {
                // Zero is never later than Now, so every slot counts as unslowed.
                s.SetSlowUntil(k, 0f);
            }
            Cooldowns.Clear();
            Eaten.Clear();
            _midnightPending = false;

            // Chance is read as a percentage: Random.value times 100 lies between 0 and 100, so a
            // Chance of 25 goes on only when the roll is below 25, and a Chance of 0 never does.
            if (!Plugin.Enabled || GameManager.Instance.BattleRoyale || Random.value * 100f >= Plugin.Chance)
            {
                return;
            }

            List<PlayerController> villagers = new List<PlayerController>();
            int players = 0;
            // Every non-null player counts toward MinPlayers, but only a plain villager with no
            // extended role can be chosen.
            PlayerRegistry.ForEach(delegate(PlayerController p)
            {
                if (p == null)
                {
                    return;
                }
                players++;
                if (p.Role == PlayerController.PlayerRole.Villager && ExtendedRoles.Get(p) == ExtendedRole.Villager)
                {
                    villagers.Add(p);
                }
            });
            if (villagers.Count == 0 || players < Plugin.MinPlayers)
            {
                Log.Info("[Necromancer] Pas de Nécromancien cette partie (" + players + " joueurs, "
                         + villagers.Count + " villageois).");
                return;
            }

            // The integer Random.Range excludes its upper bound, so any index from 0 to Count
            // minus 1 can come out.
            PlayerController chosen = villagers[Random.Range(0, villagers.Count)];
            ExtendedRoles.Set(chosen.Index, ExtendedRole.Necromancer);
            s.Necro = chosen.Index;
            // When the map has no loot or spawners PickCircle returns Vector3.zero, and the phase
            // still becomes Pending with that centre.
            s.Circle = PickCircle();
            s.Phase = NecroState.Pending;

            Log.Info("[Necromancer] Nécromancien : " + chosen.PlayerData.Username
                     + " ; cercle en " + s.Circle + ".");
            // Placement only rewrites planned teleports, so it has effect only while
            // GameManager.TeleportPlayers is set.
            PlaceNecroNearCircle();
        }

        /// <summary>The Necromancer appears at the starting point nearest to his circle. Whoever
        /// was planned to land on that point takes the Necromancer's planned spot instead, so
        /// nobody stacks on him.</summary>
        public static void PlaceNecroNearCircle()
        {
            NecroState s = State;
            GameManager g = GameManager.Instance;
            if (!Host(s) || s.Phase != NecroState.Pending || g == null || !g.TeleportPlayers)
            {
                return;
            }

            PlayerController necro = PlayerLookup.ByIndex(s.Necro);
            Teleporter spawn = null;
            float best = float.MaxValue;
            // Teleporters of other maps are skipped; the nearest remaining one by straight-line
            // distance to the circle centre wins.
            foreach (Teleporter t in Object.FindObjectsOfType<Teleporter>())
            {
                if (t == null || t.MapID != g.MapID)
                {
                    continue;
                }
                float distance = Vector3.Distance(t.transform.position, s.Circle);
                if (distance < best)
                {
                    best = distance;
                    spawn = t;
                }
            }
            if (necro == null || spawn == null)
            {
                return;
            }

            Vector3 target = spawn.transform.position;
            Vector3 necroPlanned = Planned(necro);
            Quaternion necroRotation = necro.transform.rotation;
            // A player whose planned arrival lies within 1 m of the chosen spawn gets the
            // Necromancer's old plan and rotation, which were captured before his TeleportData is
            // overwritten below.
            PlayerRegistry.ForEach(delegate(PlayerController p)
            {
                if (p != null && p != necro && Vector3.Distance(Planned(p), target) < 1f)
                {
                    p.CharacterMovementHandler.TeleportData = new NetworkTeleportData(necroPlanned, necroRotation, true);
                }
            });

            necro.CharacterMovementHandler.TeleportData = new NetworkTeleportData(target, spawn.transform.rotation, true);
            Log.Info("[Necromancer] Nécromancien placé au point de départ le plus proche de son cercle ("
                     + best.ToString("0") + " m).");
        }

        /// <summary>Where the player's pending teleport will move him, else where he stands.</summary>
        private static Vector3 Planned(PlayerController p)
        {
            // The plan is read only from pending teleport data; with none, the current position
            // stands in.
            return p.CharacterMovementHandler.TeleportData.IsNone ? p.transform.position :
                p.CharacterMovementHandler.TeleportData.Position;
        }

        /// <summary>The floor under a loot pile or item spawner of the current map, preferring
        /// floors with nothing above them.</summary>
        public static Vector3 PickCircle()
        {
            int map = GameManager.Instance.MapID;
            List<Vector3> spots = new List<Vector3>();
            foreach (Loot l in Object.FindObjectsOfType<Loot>())
            {
                if (l != null && l.GetMapID() == map)
                {
                    spots.Add(l.transform.position);
                }
            }
            foreach (ItemSpawner sp in Object.FindObjectsOfType<ItemSpawner>())
            {
                if (sp != null && sp.MapID == map)
                {
                    spots.Add(sp.transform.position);
                }
            }
            // No candidate spots: the origin is returned as the centre.
            if (spots.Count == 0)
            {
                return Vector3.zero;
            }

            // A circle must sit on a floor: descend from each spot to find it, and ...
            List<Vector3> grounded = new List<Vector3>();
            List<Vector3> onTop = new List<Vector3>();
            foreach (Vector3 s in spots)
            {
                // Every spot is grounded; only some also land in the preferred list.
                Vector3 floor = FloorUnder(s);
                grounded.Add(floor);
                // ... prefer a floor close under the spot with nothing above it.
                if (s.y - floor.y < 1.3f && !Physics.Raycast(
                    floor + Vector3.up * 0.5f, Vector3.up, 30f, -1, QueryTriggerInteraction.Ignore))
                {
                    onTop.Add(floor);
                }
            }

            // If no floor is free above, any floor.
            List<Vector3> pool = onTop.Count > 0 ? onTop : grounded;
            // Random.Range excludes the count, so any pooled floor can be picked.
            return pool[Random.Range(0, pool.Count)];
        }

        /// <summary>Drops a ray from above the spot; the nearest hit that is no loot, item or
        /// player is the floor.</summary>
        private static Vector3 FloorUnder(Vector3 spot)
        {
            RaycastHit hit;
            // The ray starts 0.3 m above the spot and runs 4 m down, so only a floor up to 3.7 m
            // below the spot is found. RaycastAll returns hits in no set order, hence the sort by
            // distance.
            RaycastHit[] hits = Physics.RaycastAll(
                spot + Vector3.up * 0.3f, Vector3.down, 4f, -1, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            });
            foreach (RaycastHit candidate in hits)
            {
                hit = candidate;
                // Colliders belonging to loot, items or players are passed over, so the floor is
                // the scenery beneath them.
                if (hit.collider.GetComponentInParent<Loot>() == null &&
                    hit.collider.GetComponentInParent<Item>() == null &&
                    hit.collider.GetComponentInParent<PlayerController>() == null)
                {
                    return hit.point;
                }
            }
            // If every hit is skipped or nothing is hit, the spot itself is used.
            return spot;
        }

        /// <summary>Host tick while a ritual runs: missed sacrifice, planned midnight,
        /// cinematic, blood clock and knife.</summary>
        public static void HostUpdate()
        {
            NecroState s = State;
            if (!Host(s) || s.Phase == NecroState.None)
            {
                return;
            }
            LightingManager lighting = GameManager.LightingManager;
            bool playing = GameManager.LocalGameState == GameState.EGameState.Play;
            PlayerController necro = PlayerLookup.ByIndex(s.Necro);
            // A ritual still pending at the first meeting becomes Failed, and from then on
            // HostUpdate only handles the midnight jump, because Failed stops at the Invoked check
            // below.
            if (s.Phase == NecroState.Pending && GameManager.LocalGameState == GameState.EGameState.Meeting)
            {
                s.Phase = NecroState.Failed;
                Announce(necro, Plugin.MsgFailed);
                Log.Info("[Necromancer] Pas de sacrifice avant le premier meeting : le pacte est rompu.");
            }

            // This runs before the phase branches, so midnight is still forced even after the
            // cinematic or hunt has moved on.
            if (_midnightPending && lighting != null && lighting.IsNight && !lighting.IsTransition)
            {
                _midnightPending = false;
                lighting.TimeOfDay = 0f;
            }

            if (s.Phase == NecroState.Cinematic)
            {
                CinematicUpdate(s, necro);
                return;
            }
            // After the Beast is gone the living Necromancer keeps a working knife; Pending and
            // Failed fall through to the Invoked check and stop there.
            if (s.Phase == NecroState.Ended && necro != null && !necro.IsDead)
            {
                KnifeUpdate(s, necro);
                return;
            }
            if (s.Phase != NecroState.Invoked)
            {
                return;
            }

            PlayerController beast = PlayerLookup.ByIndex(s.Beast);
            // The Beast's death is checked first, so if both die in the same tick the invocation
            // ends without a second kill.
            if (beast == null || beast.IsDead)
            {
                EndInvocation("la Bête est morte");
                return;
            }
            if (necro == null || necro.IsDead)
            {
                Log.Info("[Necromancer] Le Nécromancien est mort : la Bête meurt avec lui.");
                KillBeast(beast);
                return;
            }

            // The Beast never starves; only its blood clock counts.
            beast.Hunger = GameManager.Instance.MaxHunger;
            // BloodUntil is an absolute time and is tested only during Play, so a deadline that
            // passes during a meeting ends the pair on the first Play tick after it.
            if (playing && Now(s) > s.BloodUntil)
            {
                Log.Info("[Necromancer] Soif de sang : aucun meurtre depuis " + Plugin.BloodSeconds
                         + " s, le Nécromancien et la Bête meurent.");
                Announce(null, Plugin.MsgStarved);
                // PlayerRef.None credits no player with the kill; KillBeast then also moves the
                // phase to Ended and announces the Beast's death.
                necro.Rpc_Kill(PlayerRef.None);
                KillBeast(beast);
                return;
            }
            KnifeUpdate(s, necro);
        }

        public static bool CanSacrifice(PlayerController necro, PlayerController victim)
        {
            return WhyNotSacrifice(necro, victim) == null;
        }

        /// <summary>Why the Necromancer may not sacrifice this victim now, or null if he may.</summary>
        public static string WhyNotSacrifice(PlayerController necro, PlayerController victim)
        {
            NecroState s = State;
            // The checks run in order and the first one that fails gives the message, so a dead
            // Necromancer always reads as not a Necromancer.
            if (s == null || !s.IsNecro(necro) || necro.IsDead)
            {
                return "pas Nécromancien";
            }
            if (s.Phase != NecroState.Pending)
            {
                return "le moment est passé";
            }
            if (victim == null || victim == necro || victim.IsDead)
            {
                return "aucune victime";
            }
            if (GameManager.LocalGameState != GameState.EGameState.Play)
            {
                return "pas en jeu";
            }
            if (GameManager.Instance.CanVote)
            {
                return "pendant le vote";
            }
            // A non-null result names another running event, which blocks the sacrifice until it
            // ends.
            string other = EventLock.OtherActive("necromancer");
            if (other != null)
            {
                return other + " rôde déjà : attends qu'elle s'en aille";
            }
            if (victim.IsWolf)
            {
                return "impossible sur un loup transformé";
            }
            Vector3 center = s.Circle;
            // A victim 2 m from the centre horizontally and 1 m above it passes; 3 m away, or 2.5
            // m above or below, fails.
            float flat = Flat(victim.transform.position, center);
            float height = Mathf.Abs(victim.transform.position.y - center.y);
            if (flat > CircleRadius || height >= 2.5f)
            {
                return "la victime doit être dans le cercle (" + flat.ToString("0.0") + " m du centre"
                       + (height >= 2.5f ? ", " + height.ToString("0.0") + " m plus haut/bas" : "") + ")";
            }
            float distance = Vector3.Distance(necro.transform.position, victim.transform.position);
            if (distance > SacrificeReach + 0.6f)
            {
                return "trop loin (" + distance.ToString("0.0") + " m)";
            }
            return null;
        }

        /// <summary>The victim becomes the Beast, night falls and the cinematic starts.</summary>
        public static void Sacrifice(PlayerController necro, PlayerController victim)
        {
            NecroState s = State;
            // The host repeats every check with its own positions, so a request built on a stale
            // client view is refused.
            if (!Host(s) || !CanSacrifice(necro, victim))
            {
                return;
            }
            Item item = victim.Item;
            if (item != null && item.Object != null)
            {
                item.DestroyItem();
            }
            ExtendedRoles.Set(victim.Index, ExtendedRole.Beast);
            s.Beast = victim.Index;
            s.BeastHp = MaxHp;
            s.Knife = NecroState.KnifeHeld;
            // The clock starts after the 21 s cinematic.
            s.BloodUntil = Now(s) + NecroState.CinematicSeconds + Plugin.BloodSeconds;
            s.BeastSlowUntil = 0f;
            s.CineStart = Now(s);
            s.Phase = NecroState.Cinematic;
            // The cinematic flags are cleared so each step can fire once in this cinematic.
            _amen = _prayed = _stabbed = false;
            Cooldowns.Clear();
            GameManager.Rpc_BroadcastFollowSound(necro.Runner, "NC_SACRIFICE", s.Circle, 80f, 1f);
            // When a regular night can start, it starts and midnight is forced later in
            // HostUpdate; otherwise the time of day jumps to midnight at once.
            if (GamePhases.CanStartNight)
            {
                GamePhases.StartNight();
                _midnightPending = true;
            }
            else if (GameManager.LightingManager != null)
            {
                GameManager.LightingManager.TimeOfDay = 0f;
            }
            WeatherHooks.Force(Plugin.InvocationWeather);
            Log.Info("[Necromancer] " + necro.PlayerData.Username + " sacrifie "
                     + victim.PlayerData.Username + " : la Bête est invoquée.");
        }

        private static void CinematicUpdate(NecroState s, PlayerController necro)
        {
            PlayerController beast = PlayerLookup.ByIndex(s.Beast);
            float elapsed = Now(s) - s.CineStart;
            if (beast != null)
            {
                beast.Hunger = GameManager.Instance.MaxHunger;
            }

            // Each step fires once, guarded by its flag: punch at 0.8 s, prayer at 2.5 s, stop at
            // 12 s, and the hunt at NecroState.CinematicSeconds.
            if (necro != null && !_stabbed && elapsed >= 0.8f)
            {
                _stabbed = true;
                CustomAnimations.Play(necro, "punching");
            }
            if (necro != null && !_prayed && elapsed >= 2.5f)
            {
                _prayed = true;
                CustomAnimations.Play(necro, "praying");
            }
            // This stop requires the prayer flag, so it only follows the prayer.
            if (necro != null && _prayed && !_amen && elapsed >= 12f)
            {
                _amen = true;
                CustomAnimations.Stop(necro);
            }
            // A missing Necromancer or Beast ends the cinematic at once and the hunt starts
            // immediately.
            if (elapsed < NecroState.CinematicSeconds && necro != null && beast != null)
            {
                return;
            }
            // The Beast awakes in the circle and the hunt begins.
            if (necro != null)
            {
                CustomAnimations.Stop(necro);
            }
            if (beast != null)
            {
                // The Beast is put 0.1 m above the circle centre.
                beast.CharacterMovementHandler.TeleportData = new NetworkTeleportData(
                    s.Circle + Vector3.up * 0.1f, beast.transform.rotation, true);
            }
            s.BloodUntil = Now(s) + Plugin.BloodSeconds;
            s.Phase = NecroState.Invoked;
            Announce(beast, Plugin.MsgInvoked);
            Log.Info("[Necromancer] Fin de la cinématique : la chasse commence.");
        }

        /// <summary>Beast down: the invocation is over, the Necromancer keeps his knife.</summary>
        private static void EndInvocation(string why)
        {
            // State is not checked here; the callers get here only after confirming a non-null
            // state.
            State.Phase = NecroState.Ended;
            Announce(null, Plugin.MsgBeastDead);
            Log.Info("[Necromancer] Fin de l'invocation : " + why + " ; le temps reprend.");
        }

        /// <summary>Beast dies; a running hunt ends.</summary>
        public static void KillBeast(PlayerController beast)
        {
            NecroState s = State;
            if (beast != null && !beast.IsDead)
            {
                // The Beast is its own killer, so no other player is credited.
                beast.Rpc_Kill(beast.Ref);
            }
            // The phase moves to Ended only from Invoked; a kill during the cinematic leaves the
            // phase as it is.
            if (s != null && s.Phase == NecroState.Invoked)
            {
                EndInvocation("tuée");
            }
        }

        /// <summary>A kill during the hunt: the blood clock starts over and the Beast heals.</summary>
        public static void OnCampKill()
        {
            NecroState s = State;
            if (!Host(s) || s.Phase != NecroState.Invoked)
            {
                return;
            }
            // The deadline is replaced, not extended: with BloodSeconds at 60, a kill at any
            // moment leaves exactly 60 s, unlike Eat, which adds to what is left.
            s.BloodUntil = Now(s) + Plugin.BloodSeconds;
            s.BeastHp = Mathf.Min(MaxHp, s.BeastHp + BulletDamage);
        }

        /// <summary>Damage to the Beast; it dies at 0 HP.</summary>
        public static void DamageBeast(PlayerController beast, int amount, string what, PlayerController by)
        {
            NecroState s = State;
            if (!Host(s) || !s.IsBeast(beast) || amount <= 0)
            {
                return;
            }
            // HP never goes below 0: 50 HP hit by a 67 bullet gives 0, and the Beast dies.
            s.BeastHp = Mathf.Max(0, s.BeastHp - amount);
            GameManager.Rpc_BroadcastFollowSound(beast.Runner, "NC_HIT", beast.transform.position
                + Vector3.up, KnifeRange, 1f);
            Log.Info("[Necromancer] La Bête prend " + amount + " (" + what
                     + (by != null ? ", " + by.PlayerData.Username : "")
                     + ") : " + s.BeastHp + "/" + MaxHp + ".");
            if (by != null)
            {
                Achievements.ReportTo(by, "inc", "beast_damage", amount);
            }
            if (s.BeastHp <= 0)
            {
                if (by != null)
                {
                    Achievements.ReportTo(by, "inc", "beasts_slain", 1L);
                }
                KillBeast(beast);
            }
        }

        /// <summary>The Beast slows down as it gets hurt, and more while a knife slows it.</summary>
        public static float BeastSpeed(NecroState s)
        {
            // Above 133 HP the speed is full, from 67 to 133 it is 0.9 times, at 66 or less 0.8
            // times, and a knife slow multiplies by 0.6 on top. With a base of 5, a Beast at 100
            // HP that has been hit by the knife moves at 2.7.
            float speed = Plugin.BeastSpeed;
            if (s.BeastHp <= 66)
            {
                speed *= 0.8f;
            }
            else if (s.BeastHp <= 133)
            {
                speed *= 0.9f;
            }
            if (Now(s) < s.BeastSlowUntil)
            {
                speed *= 0.6f;
            }
            return speed;
        }

        /// <summary>Host-side cooldown per key.</summary>
        public static bool Ready(int key, float seconds)
        {
            // A true result also starts the cooldown, so callers check it last; otherwise an
            // action refused for another reason would still spend it.
            float limit;
            if (Cooldowns.TryGetValue(key, out limit) && UnityEngine.Time.time < limit)
            {
                return false;
            }
            Cooldowns[key] = UnityEngine.Time.time + seconds;
            return true;
        }

        public static bool CanEat(PlayerController beast, PlayerController corpse)
        {
            NecroState s = State;
            int times;
            // A corpse with no entry has zero bites; the Beast cannot eat itself or a living
            // player.
            return s != null && s.IsBeast(beast)
                && corpse != null && corpse.IsDead && corpse != beast
                && (!Eaten.TryGetValue(corpse.Index, out times) || times < Plugin.BitesPerCorpse);
        }

        public static void Eat(PlayerController beast, PlayerController corpse)
        {
            NecroState s = State;
            // Besides CanEat, the Beast must be within 3.5 m of the corpse and past its own 1.5 s
            // eating cooldown.
            if (!Host(s) || !CanEat(beast, corpse)
                || Vector3.Distance(beast.transform.position, corpse.transform.position) > 3.5f
                || !Ready(1000 + beast.Index, 1.5f))
            {
                return;
            }
            int times;
            Eaten[corpse.Index] = Eaten.TryGetValue(corpse.Index, out times) ? times + 1 : 1;
            // The bonus adds to the time left: with 10 s left and EatSeconds at 15, 25 s remain.
            s.BloodUntil += Plugin.EatSeconds;
            GameManager.Rpc_BroadcastFollowSound(
                beast.Runner, "NC_EAT", corpse.transform.position, 25f, 1f);
            Log.Info("[Necromancer] La Bête dévore le cadavre de " + corpse.PlayerData.Username
                     + " : +" + Plugin.EatSeconds + " s.");
        }

        /// <summary>The Necromancer holds his knife during and after the hunt.</summary>
        public static bool HasKnife(PlayerController necro)
        {
            NecroState s = State;
            if (s != null && s.IsNecro(necro) && !necro.IsDead)
            {
                // There is no knife while the ritual is pending, in the cinematic or failed; in
                // the hunt and after it, the knife must be in hand.
                if (s.Phase == NecroState.Invoked || s.Phase == NecroState.Ended)
                {
                    return s.Knife == NecroState.KnifeHeld;
                }
            }
            return false;
        }

        public static void Stab(PlayerController necro, PlayerController target)
        {
            NecroState s = State;
            // The knife never harms the Beast, the Necromancer himself or a dead player.
            if (!Host(s) || !HasKnife(necro) || target == null || target.IsDead
                || target == necro || s.IsBeast(target))
            {
                return;
            }
            if (Vector3.Distance(necro.transform.position, target.transform.position) > StabReach + 0.6f
                || !Ready(2000, 1f))
            {
                return;
            }
            GameManager.Rpc_BroadcastFollowSound(necro.Runner, "NC_STAB", target.transform.position + Vector3.up, 25f, 1f);
            // The Necromancer's ref is passed as the killer.
            target.Rpc_Kill(necro.Ref);
            Log.Info("[Necromancer] " + necro.PlayerData.Username + " poignarde "
                     + target.PlayerData.Username + ".");
        }

        public static void Throw(PlayerController necro, Vector3 direction)
        {
            NecroState s = State;
            if (!Host(s) || !HasKnife(necro) || direction.sqrMagnitude < 0.01f || !Ready(2001, 0.8f))
            {
                return;
            }
            // Normalizing comes after the length check, so the direction is never zero here.
            direction.Normalize();
            s.Knife = NecroState.KnifeFlying;
            // The knife leaves 1.55 m above his feet and 0.6 m ahead of him.
            s.KnifePos = necro.transform.position + Vector3.up * 1.55f + direction * 0.6f;
            s.KnifeDir = direction;
            _knifeVelocity = direction * KnifeSpeed;
            // The return time is set at the throw, so the knife comes back to his hand after
            // KnifeReturnSeconds whether it is still flying or already planted.
            s.KnifeReturnAt = Now(s) + Plugin.KnifeReturnSeconds;
            _knifeTravel = 0f;
            GameManager.Rpc_BroadcastFollowSound(necro.Runner, "NC_THROW", s.KnifePos, 25f, 1f);
        }

        /// <summary>The knife comes back after a while, is picked up when walked over, or flies
        /// until it hits a player, the scenery or its range.</summary>
        private static void KnifeUpdate(NecroState s, PlayerController necro)
        {
            // The return is checked before anything else; a pickup sets KnifeReturnAt to 0, which
            // turns the return off.
            if (s.Knife != NecroState.KnifeHeld && s.KnifeReturnAt > 0f && Now(s) >= s.KnifeReturnAt && !necro.IsDead)
            {
                s.Knife = NecroState.KnifeHeld;
                s.KnifeReturnAt = 0f;
                GameManager.Rpc_BroadcastFollowSound(necro.Runner, "NC_PICK", necro.transform.position + Vector3.up, 12f, 1f);
                Log.Info("[Necromancer] Le couteau revient dans la main du Nécromancien.");
                return;
            }
            if (s.Knife == NecroState.KnifePlanted)
            {
                // A pickup needs the Necromancer within 1.6 m horizontally and 2.5 m vertically of
                // the planted knife.
                if (!necro.IsDead && Flat(necro.transform.position, s.KnifePos) < 1.6f
                    && Mathf.Abs(necro.transform.position.y - s.KnifePos.y) < 2.5f)
                {
                    s.Knife = NecroState.KnifeHeld;
                    s.KnifeReturnAt = 0f;
                    GameManager.Rpc_BroadcastFollowSound(necro.Runner, "NC_PICK", s.KnifePos, 12f, 1f);
                }
                return;
            }
            if (s.Knife != NecroState.KnifeFlying)
            {
                return;
            }

            // One step per host frame: gravity first, then the move. At 24 m/s the 40 m range is
            // used up in about 1.7 s, and a level throw drops about 3 m in its first second.
            float dt = Time.deltaTime;
            Vector3 from = s.KnifePos;
            _knifeVelocity += Vector3.down * 6f * dt;
            Vector3 to = from + _knifeVelocity * dt;
            _knifeTravel += (to - from).magnitude;
            s.KnifeDir = _knifeVelocity.normalized;

            PlayerController hit = null;
            // The test is against the segment this step covers, not just its end, so a fast knife
            // cannot skip over a player between frames. The aim point is 1 m above the feet with a
            // 0.65 m radius, and the first player found in registry order is hit.
            PlayerRegistry.ForEach(delegate(PlayerController p)
            {
                if (hit != null || p == null || p.IsDead || p == necro || s.IsBeast(p))
                {
                    return;
                }
                if (DistanceToSegment(p.transform.position + Vector3.up * 1f, from, to) < 0.65f)
                {
                    hit = p;
                }
            });

            RaycastHit wall;
            // Players are tested before scenery, so a player within this step is hit even when a
            // wall lies on the same segment.
            if (hit != null)
            {
                // The knife lands 0.4 m in front of the player hit; Plant then drops it to the
                // floor.
                Plant(s, hit.transform.position + hit.transform.forward * 0.4f,
                    "touche " + hit.PlayerData.Username);
                s.SetSlowUntil(hit.Index, Now(s) + Plugin.KnifeSlowSeconds);
                // Stamina is taken from Hunger as a share of MaxHunger: at 20 percent with
                // MaxHunger 100, 20 is removed. A wolf keeps at least 0.25 and anyone else at
                // least 1.
                float stamina = Plugin.KnifeStaminaPercent / 100f * GameManager.Instance.MaxHunger;
                hit.Hunger = hit.IsWolf ? Mathf.Max(hit.Hunger - stamina, 0.25f) : Mathf.Max(hit.Hunger - stamina, 1f);
                GameManager.Rpc_BroadcastFollowSound(hit.Runner, "NC_STAB", hit.transform.position + Vector3.up, 25f, 1f);
                Achievements.ReportTo(necro, "inc", "knife_hits", 1L);
                return;
            }
            // Linecast reports only the first collider; if that collider belongs to a player, the
            // knife keeps flying this step.
            if (Physics.Linecast(from, to, out wall, -1, QueryTriggerInteraction.Ignore)
                && wall.collider.GetComponentInParent<PlayerController>() == null)
            {
                Plant(s, wall.point, "décor");
                return;
            }
            s.KnifePos = to;
            // The knife also stops once it falls below a height of -50.
            if (_knifeTravel > KnifeRange || to.y < -50f)
            {
                Plant(s, to, "trop loin");
            }
        }

        /// <summary>The knife drops to the floor under where it stopped.</summary>
        private static void Plant(NecroState s, Vector3 at, string why)
        {
            RaycastHit floor;
            // The drop ray starts 0.5 m up and reaches 30 m down; when it finds no floor, or the
            // collider belongs to a player, the knife stays where it stopped.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out floor, 30f, -1, QueryTriggerInteraction.Ignore)
                && floor.collider.GetComponentInParent<PlayerController>() == null)
            {
                at = floor.point;
            }
            s.KnifePos = at;
            s.Knife = NecroState.KnifePlanted;
            Log.Info("[Necromancer] Couteau planté (" + why + ").");
        }

        /// <summary>The game goes on during the ritual; when only the Necromancer and the Beast
        /// are left alive, they win.</summary>
        public static VictoryDecision Decide(VictoryContext ctx)
        {
            NecroState s = State;
            // Outside the cinematic and the hunt, other rules decide; during the cinematic the
            // game always goes on.
            if (s == null || (s.Phase != NecroState.Invoked && s.Phase != NecroState.Cinematic))
            {
                return VictoryDecision.NoOpinion;
            }
            if (s.Phase == NecroState.Cinematic)
            {
                return VictoryDecision.Continue;
            }
            int others = 0;
            // Only living players other than the Necromancer and the Beast count; at 0 the victory
            // is announced and the end-game call is sent, though Continue is still returned.
            PlayerRegistry.ForEach(delegate(PlayerController p)
            {
                if (p != null && !p.IsDead && p.Index != s.Necro && p.Index != s.Beast)
                {
                    others++;
                }
            });
            if (others > 0)
            {
                return VictoryDecision.Continue;
            }
            Announce(PlayerLookup.ByIndex(s.Necro), Plugin.MsgVictory);
            GameManager.Rpc_EndGame(GameManager.Instance.Runner, true);
            return VictoryDecision.Continue;
        }

        public static void Announce(PlayerController about, int message)
        {
            ActionRequests.Broadcast("necro.announce", about, message, default(Vector3));
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            // Vector3 is a struct passed by value, so zeroing y here leaves the caller's vectors
            // unchanged.
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 segment = b - a;
            // t is the point's projection onto the segment, clamped to 0..1; a zero-length segment
            // measures from a. For p (1,1,0), a (0,0,0) and b (2,0,0), t is 0.5 and the distance
            // is 1.
            float t = segment.sqrMagnitude < 1e-06f ? 0f
                : Mathf.Clamp01(Vector3.Dot(p - a, segment) / segment.sqrMagnitude);
            return Vector3.Distance(p, a + segment * t);
        }
    }
}
