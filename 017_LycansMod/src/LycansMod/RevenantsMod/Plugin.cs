/*
 * On some nights this plugin brings dead players back for a limited time as ghosts that they steer
 * themselves. Awake binds the settings, registers the networked RevenantState, and hooks night
 * changes, movement speed and the action handlers. On the machine with state authority, Update
 * raises the dead when the scheduled time arrives, switches slots off, and checks touches. Clients
 * call SendMove and SendAct, and the server answers in ServerMove and ServerAct. Per-player
 * cooldowns and move times live in static dictionaries keyed by player index; ghost positions,
 * active flags, slowdowns and the end time live in RevenantState.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.RevenantsMod
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.revenants", Name = "Lycans Revenants", Version = "1.0.2", Status = "test";
        const int NightPriority = 29, MovementPriority = 319;
        const string MoveAction = "revenant.move", ActAction = "revenant.act", TouchAction = "revenant.touch";
        /// <summary>
        /// Action codes sent through SendAct and matched in ServerAct; any other value is ignored.
        /// </summary>
        public const int ActWail = 1, ActHaunt = 2;
        public const float TouchRadius = 1.1f, HauntReach = 2.8f;
        /// <summary>
        /// Cooldowns are in Now() seconds; MaxSpeed is in units per second and sets how far
        /// ServerMove accepts a jump.
        /// </summary>
        const float TouchCooldown = 6f, WailCooldown = 10f, HauntCooldown = 6f, MaxSpeed = 9f;
        /// <summary>
        /// Player indices at or above this never rise, and no slot at or above it is checked.
        /// </summary>
        const int Slots = 12;

        private static ConfigEntry<bool> _enabled, _onlyHalloween;
        private static ConfigEntry<int> _chance, _seconds, _slowPercent;
        private static ConfigEntry<KeyCode> _wailKey, _hauntKey;

        internal static KeyCode WailKey { get { return _wailKey.Value; } }
        internal static KeyCode HauntKey { get { return _hauntKey.Value; } }

        /// <summary>
        /// Looked up on every access, so it is null while no network carrier exists.
        /// </summary>
        internal static RevenantState State { get { return ModNetworkHub.Carrier?.GetComponent<RevenantState>(); } }
        /// <summary>
        /// Uses network simulation time when a runner exists, else Unity time. Until, cooldowns and
        /// slowdowns compare against this, while _scheduled and LastMove use Time.time.
        /// </summary>
        internal static float Now(RevenantState s) { return (s != null && s.Runner != null) ? s.Runner.SimulationTime : Time.time; }
        internal static bool Valid(RevenantState s) { return s != null && s.Object != null && s.Object.IsValid; }

        /// <summary>
        /// Time.time at which Rise should run; -1 means nothing is pending.
        /// </summary>
        private static float _scheduled = -1f;
        /// <summary>
        /// NextTouch, NextWail and NextHaunt hold the next allowed time in Now() units; LastMove
        /// holds the Time.time of the last accepted move.
        /// </summary>
        private static readonly Dictionary<int, float> NextTouch = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextWail = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextHaunt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> LastMove = new Dictionary<int, float>();

        private void Awake()
        {
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", true, "Les morts peuvent revenir certaines nuits (réglages de l'hôte).");
            _onlyHalloween = Config.Bind("Général", "SeulementHalloween", true, "Seulement pendant la saison Halloween (mod Lycans Halloween).");
            _chance = Config.Bind("Général", "ChanceParNuit", 50, "Chance (%) qu'ils reviennent une nuit donnée (s'il y a des morts).");
            _seconds = Config.Bind("Général", "DureeSecondes", 30, "Durée de l'apparition.");
            _slowPercent = Config.Bind("Général", "RalentissementPourcent", 45, "Ralentissement d'un vivant frôlé (3 s).");
            _wailKey = Config.Bind("Touches", "Hurler", KeyCode.Mouse0, "Revenant : hurler.");
            _hauntKey = Config.Bind("Touches", "Hanter", KeyCode.E, "Revenant : faire grincer une porte / souffler une lanterne.");
            ModRegistry.Register(Guid, new[] { "world:revenants" });
            ModConfigRegistry.RegisterMod(
                Name,
                () => _enabled.Value,
                v => _enabled.Value = v)
                .Chapter("world", "Certaines nuits, les morts reviennent hanter le village, pilotés par les joueurs morts.")
                .Wiki("<b>Monde</b> · pack <b>Halloween</b>\nCertaines nuits d'Halloween, les <b>morts se relèvent</b> de leur cadavre et reviennent <b>30 s</b> en fantôme, qu'ils <b>pilotent eux-mêmes</b>. Ils traversent les murs mais suivent le relief, et ne peuvent pas parler.\n• <b>Frôler</b> un vivant : il est ralenti et glacé.\n• <b>Hurler</b> (clic) : on l'entend de loin.\n• <b>Hanter</b> (E) : faire grincer une porte ou souffler une lanterne.\n• Presque invisibles… sauf dans la lumière d'une <b>bougie maudite</b>, qui les révèle et les repousse.\n• Anonymes : indices ou fausses pistes ?")
                .AddInt("Chance par nuit (%)", () => _chance.Value, v => _chance.Value = v, 0, 100)
                .AddInt("Durée (s)", () => _seconds.Value, v => _seconds.Value = v, 10, 120)
                .AddInt("Ralentissement (%)", () => _slowPercent.Value, v => _slowPercent.Value = v, 0, 90)
                .AddBool("Seulement pendant Halloween", () => _onlyHalloween.Value, v => _onlyHalloween.Value = v);
            ModConfigPanel.EnsureInstalled();
            ModNetworkHub.Register<RevenantState>();
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            Revenants.Install(gameObject);

            LightingRules.OnNightChanged(NightPriority, Name, ctx =>
            {
                if (!ctx.IsServer) return;
                // Every night change clears a pending rise, so a rise scheduled for one night
                // cannot fire after it ends.
                _scheduled = -1f;
                if (!ctx.IsNightTime || !Allowed()) return;
                // With the default 50, the rise goes ahead only when the roll falls below 50.
                if (Random.value * 100f >= _chance.Value) return;
                // The rise is delayed by 15 to 50 seconds after nightfall.
                _scheduled = Time.time + Random.Range(15f, 50f);
            });

            MovementRules.Before(MovementPriority, Name, ctx =>
            {
                var s = State;
                if (Valid(s) && ctx.Player != null && Now(s) < s.SlowUntil(ctx.Player.Index))
                    ctx.Speed *= 1f - Mathf.Clamp(_slowPercent.Value, 0, 90) / 100f;
            });

            // Yaw arrives as whole tenths of a degree (see SendMove) and is divided back here.
            ActionRequests.Register(MoveAction, (p, yaw10, pos) => ServerMove(p, yaw10 / 10f, pos));
            ActionRequests.Register(ActAction, (p, kind, pos) => ServerAct(p, kind));
            ActionRequests.Register(TouchAction, (victim, ghost, _) => Revenants.OnTouched(victim, ghost));
            // Setting the time to now makes the next authoritative Update call Rise, if play is
            // running.
            AdminCommands.Register("Revenants", "Les faire revenir maintenant", () => { _enabled.Value = true; _scheduled = Time.time; });
            // Only the end time changes; the next Update then switches every slot off.
            AdminCommands.Register("Revenants", "Les renvoyer", () => { var s = State; if (Valid(s) && s.Object.HasStateAuthority) s.Until = Now(s); });
            Logger.LogInfo(Name + " " + Version + " chargé (actif=" + _enabled.Value + ").");
        }

        private static bool Allowed() { return _enabled.Value && (!_onlyHalloween.Value || SeasonHooks.Current == SeasonHooks.Halloween); }

        internal static bool Running(out RevenantState s)
        {
            s = State;
            // Also requires the Play state, so ghosts count as running only during play.
            return Valid(s) && Now(s) < s.Until && GameManager.LocalGameState == GameState.EGameState.Play;
        }

        // --- Server : conducted by players ---------------------------------------------

        private void Update()
        {
            var s = State;
            // Only the holder of state authority runs the haunting logic.
            if (!Valid(s) || !s.Object.HasStateAuthority) return;
            float now = Now(s);
            bool playing = GameManager.LocalGameState == GameState.EGameState.Play;
            // A rise that falls due outside play is dropped, not deferred.
            if (_scheduled > 0f && Time.time >= _scheduled) { _scheduled = -1f; if (playing) Rise(s, now); }

            bool on = playing && now < s.Until;
            for (int i = 0; i < Slots; i++)
            {
                if (!s.Active(i)) continue;
                var p = PlayerLookup.ByIndex(i);
                // A slot is switched off once the haunting ends or its player is gone, revived or
                // disconnected.
                if (!on || p == null || !p.IsDead || p.IsDisconnected) s.SetActive(i, false);
            }
            // Play over, the haunting ends too: it doesn't start again when play resumes.
            if (!playing && now < s.Until) s.Until = now;
            if (!on) return;
            Touches(s, now);
        }

        private static void Rise(RevenantState s, float now)
        {
            int count = 0;
            PlayerRegistry.ForEach(p =>
            {
                if (p == null || !p.IsDead || p.IsDisconnected || p.Index >= Slots) return;
                Vector3 pos = p.transform.position;
                s.Set(p.Index, new Vector3(pos.x, Revenants.Hover(pos, Revenants.BaseHeight), pos.z), p.transform.eulerAngles.y);
                s.SetActive(p.Index, true);
                // Seeds the move time so the first ServerMove measures a real interval.
                LastMove[p.Index] = Time.time;
                count++;
            });
            // With no dead players, Until is left unchanged, so nothing starts.
            if (count == 0) { Log.Info("[Revenants] Aucun mort : personne ne revient."); return; }
            // The duration is clamped to 10–120 seconds whatever the setting holds.
            s.Until = now + Mathf.Clamp(_seconds.Value, 10, 120);
            // Cooldowns from an earlier haunting are cleared; LastMove is refreshed per risen
            // player above.
            NextTouch.Clear(); NextWail.Clear(); NextHaunt.Clear();
            Log.Info("[Revenants] " + count + " mort(s) reviennent hanter le village.");
        }

        private static void ServerMove(PlayerController p, float yaw, Vector3 pos)
        {
            var s = State;
            if (!Valid(s) || !s.Object.HasStateAuthority || p == null || !s.Active(p.Index) || Now(s) >= s.Until) return;
            Vector3 was = s.Pos(p.Index);
            // This is the time since this ghost's last accepted move, at least 0.02 s. With no
            // record, it is taken as 0.1 s.
            float dt = Mathf.Max(0.02f, Time.time - (LastMove.TryGetValue(p.Index, out var lt) ? lt : Time.time - 0.1f));
            LastMove[p.Index] = Time.time;
            Vector3 delta = pos - was;
            // For example, dt = 0.1 gives 9 × 0.1 × 1.5 + 0.5 = 1.85. A requested jump of 5 units
            // is cut to 1.85 units in the same direction.
            float max = MaxSpeed * dt * 1.5f + 0.5f;
            if (delta.magnitude > max) pos = was + delta.normalized * max;
            s.Set(p.Index, pos, yaw);
        }

        private static void Touches(RevenantState s, float now)
        {
            for (int g = 0; g < Slots; g++)
            {
                // A ghost still on touch cooldown is skipped.
                if (!s.Active(g) || (NextTouch.TryGetValue(g, out float ok) && now < ok)) continue;
                Vector3 ghost = s.Pos(g);
                // A ghost inside the light of a cursed candle cannot touch anyone.
                if (CandleHooks.InLight(ghost)) continue;
                var attacker = PlayerLookup.ByIndex(g);
                PlayerController victim = null;
                PlayerRegistry.ForEach(p =>
                {
                    // The first living player found wins; others in range are ignored this frame.
                    if (victim != null || p == null || p.IsDead || p.IsDisconnected) return;
                    // Measures from one unit above the player's feet: within 2.2 vertically and
                    // within TouchRadius horizontally.
                    Vector3 d = p.transform.position + Vector3.up - ghost;
                    if (Mathf.Abs(d.y) < 2.2f && new Vector2(d.x, d.z).magnitude < TouchRadius) victim = p;
                });
                if (victim == null) continue;
                NextTouch[g] = now + TouchCooldown;
                // The three-second slow is read back by the movement rule registered in Awake.
                s.SetSlowUntil(victim.Index, now + 3f);
                // Sends the ghost index to the TouchAction handler, which passes victim and ghost
                // to Revenants.OnTouched.
                ActionRequests.Broadcast(TouchAction, victim, g, Vector3.zero);
                Achievements.ReportTo(victim, "inc", "revenant_touched");
                if (attacker != null) Achievements.ReportTo(attacker, "inc", "revenant_touches");
            }
        }

        private static void ServerAct(PlayerController p, int kind)
        {
            var s = State;
            if (!Valid(s) || !s.Object.HasStateAuthority || p == null || !s.Active(p.Index) || Now(s) >= s.Until) return;
            float now = Now(s);
            Vector3 at = s.Pos(p.Index);
            if (kind == ActWail)
            {
                // Wail cooldown is tracked separately from haunting.
                if (NextWail.TryGetValue(p.Index, out float ok) && now < ok) return;
                NextWail[p.Index] = now + WailCooldown;
                // The wail plays at the ghost's stored position, not at any position sent by the
                // client.
                GameManager.Rpc_BroadcastFollowSound(s.Runner, "REV_WAIL", at, 45f, 1.0f);
                return;
            }
            if (kind != ActHaunt || (NextHaunt.TryGetValue(p.Index, out float ok2) && now < ok2)) return;
            // Préfère faire grincer une porte ; sinon, souffler une lanterne à portée.
            var door = Object.FindObjectsOfType<Door>().Where(d => d != null && !d.IsLocked && !d.IsMoving)
                .OrderBy(d => Vector3.Distance(d.transform.position, at)).FirstOrDefault();
            if (door != null && Vector3.Distance(door.transform.position, at) <= HauntReach)
            {
                // The cooldown starts only when something was actually haunted, so a miss costs
                // nothing.
                NextHaunt[p.Index] = now + HauntCooldown;
                // PlayerRef.None is passed as the interacting player.
                door.Rpc_Interact(PlayerRef.None);
                GameManager.Rpc_BroadcastFollowSound(s.Runner, "REV_CREAK", door.transform.position, 25f, 1.0f);
                Achievements.ReportTo(p, "inc", "revenant_doors");
                return;
            }
            var lantern = Object.FindObjectsOfType<Lantern>().Where(l => l != null && l.active)
                .OrderBy(l => Vector3.Distance(l.transform.position, at)).FirstOrDefault();
            if (lantern != null && Vector3.Distance(lantern.transform.position, at) <= HauntReach)
            {
                NextHaunt[p.Index] = now + HauntCooldown;
                // Sends lantern.set with value 0 at the lantern's position, the same action other
                // code handles for lanterns.
                ActionRequests.Broadcast("lantern.set", p, 0, lantern.transform.position);
                GameManager.Rpc_BroadcastFollowSound(s.Runner, "REV_BLOW", lantern.transform.position, 20f, 1.0f);
                Achievements.ReportTo(p, "inc", "revenant_lanterns");
            }
        }

        internal static void SendMove(PlayerController local, Vector3 pos, float yaw)
        {
            // Yaw is wrapped into 0–360 and sent as tenths. For example, 370.26 becomes 10.26,
            // then 102.6, rounded to 103, and the server reads it back as 10.3.
            ActionRequests.Request(MoveAction, local, Mathf.RoundToInt(Mathf.Repeat(yaw, 360f) * 10f), pos);
        }

        internal static void SendAct(PlayerController local, int kind)
        {
            // The position is unused, since ServerAct acts from the ghost's stored position.
            ActionRequests.Request(ActAction, local, kind, Vector3.zero);
        }
    }
}
