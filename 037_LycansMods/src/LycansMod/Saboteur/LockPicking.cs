/*
 * Runs a timing minigame that lets a living saboteur wear down the lock of a locked door without a
 * key. On the local client, Install hooks shared targeting, interaction and movement rules: a
 * locked door with more than 1 lock HP offers a pick prompt, and starting the minigame freezes the
 * player. Update then sweeps a needle around a dial, and the player must press the lock key while
 * it crosses each notch. Each completed check sends a hit request, which the server applies no
 * faster than once per Pause and never below 1 HP. A wrong press or a skipped notch ends the
 * attempt, reports the result and starts a cooldown. OnGUI draws the dial from textures generated
 * in code on first display.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LycansMod.Saboteur
{
    /// <summary>Un cadenas fort, passé sans clé. Chaque encoche réussie l'affaiblit, jamais sous 1 PV.</summary>
    internal sealed class LockPicking : MonoBehaviour
    {
        /// <summary>
        /// The client sends requests with these names and Install registers handlers for them, so
        /// both sides must use the same strings.
        /// </summary>
        private const string PickingAction = "saboteur.picking";
        private const string ResultAction = "saboteur.lockresult";
        private const string HitAction = "saboteur.lockhit";
        /// <summary>
        /// Server-side distance limit between the player and the door; FindDoor adds a further 1.5
        /// margin.
        /// </summary>
        private const float Reach = 3f;
        /// <summary>
        /// This is the minimum gap between hits the server accepts. The client also waits this long
        /// before the next check and uses it as the length of the failure flash.
        /// </summary>
        private const float Pause = 0.45f;
        /// <summary>
        /// Seconds after a failed attempt during which Begin ignores new attempts; a cancel does
        /// not start it.
        /// </summary>
        private const float Cooldown = 6f;

        /// <summary>
        /// These colours are shared by the texture builders and the GUI tints.
        /// </summary>
        private static readonly Color Gold = new Color(0.91f, 0.72f, 0.29f);
        private static readonly Color GoldLight = new Color(1f, 0.93f, 0.62f);
        private static readonly Color Parchment = new Color(0.93f, 0.85f, 0.68f);
        private static readonly Color Ink = new Color(0.22f, 0.13f, 0.07f);
        private static readonly Color Wood = new Color(0.27f, 0.16f, 0.09f);

        /// <summary>
        /// The static rules registered in Install read this component's _active flag to see whether
        /// the local player is mid-attempt.
        /// </summary>
        private static LockPicking _instance;

        /// <summary>
        /// This is read from Plugin on every use. It sets the number of checks, the difficulty
        /// curve in NewCheck and the number of pins drawn.
        /// </summary>
        internal static int Needed => Plugin.LockChecks;
        /// <summary>
        /// Keyed by player index, this holds the time until which the player counts as picking. The
        /// picking request refreshes it and ServerResult clears it. It gates ServerHit and denies
        /// movement for that player.
        /// </summary>
        private static readonly Dictionary<int, float> PickingUntil = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by player index, this holds the time of that player's last accepted hit, used for
        /// the Pause throttle.
        /// </summary>
        private static readonly Dictionary<int, float> LastHit = new Dictionary<int, float>();

        /// <summary>
        /// A player counts as a saboteur only while the plugin is enabled, the player is alive and
        /// the player holds the Saboteur extended role.
        /// </summary>
        private static bool IsSaboteur(PlayerController p) =>
            p != null && !p.IsDead && Plugin.Enabled && LycansMods.Shared.ExtendedRoles.Has(p, LycansMods.Shared.ExtendedRole.Saboteur);

        /// <summary>
        /// A lock already down to 1 HP is no longer offered, because ServerHit would reject any
        /// further damage.
        /// </summary>
        private static bool Pickable(Door door) => door != null && door.IsLocked && door.LockHp > 1;

        // ------------------------------------------------------------ installation

        public static void Install(GameObject host, int offerPriority, int interactPriority, int canMovePriority, string owner)
        {
            // The component is kept so the static rule delegates below can reach its per-attempt
            // state.
            _instance = host.AddComponent<LockPicking>();

            // A non-zero flag from a saboteur opens a 1.5 s window. The client renews it every 0.5
            // s, so two renewals can be lost before the window closes. A zero flag, or a sender
            // who is not a saboteur, clears it.
            LycansMods.Shared.ActionRequests.Register(PickingAction, delegate (PlayerController p, int on, Vector3 at)
            {
                if (p == null) return;
                if (on != 0 && IsSaboteur(p)) PickingUntil[p.Index] = Time.time + 1.5f;
                else PickingUntil.Remove(p.Index);
            });
            // These handlers only forward to the server methods, which check for themselves that
            // they are running on the server.
            LycansMods.Shared.ActionRequests.Register(ResultAction, delegate (PlayerController p, int ok, Vector3 at) { ServerResult(p, ok != 0, at); });
            LycansMods.Shared.ActionRequests.Register(HitAction, delegate (PlayerController p, int _, Vector3 at) { ServerHit(p, at); });

            // The aimed object can be any child of a door, so the target is replaced by the door's
            // own object before the pick prompt shows. The rule declines while an attempt is
            // running so the prompt does not reappear over the dial.
            LycansMods.Shared.ObjectTargetRules.Offer(offerPriority, owner, delegate (LycansMods.Shared.ObjectTargetContext ctx)
            {
                Door door = ctx.Target != null ? ctx.Target.GetComponentInParent<Door>() : null;
                PlayerController p = PlayerController.Local;
                if (!Pickable(door) || !IsSaboteur(p) || (_instance != null && _instance._active)) return false;
                ctx.Target = door.gameObject;
                GameManager.Instance.gameUI.UpdateInteraction("SABOTEUR_UI_PICK", Plugin.RoleColor, Managers.InputActionName.Interact);
                return true;
            });

            // The interaction is marked handled for any saboteur on a pickable door, so the normal
            // door interaction does not run. Only the local player, on a side allowed to send
            // requests, actually opens the minigame.
            LycansMods.Shared.InteractRules.Before(interactPriority, owner, delegate (LycansMods.Shared.InteractContext ctx)
            {
                Door door = ctx.Target != null ? ctx.Target.GetComponentInParent<Door>() : null;
                if (!Pickable(door) || !IsSaboteur(ctx.Player)) return;
                ctx.Handled = true;
                if (ctx.Player == PlayerController.Local && LycansMods.Shared.ActionRequests.ShouldSendFrom(ctx.Player) && _instance != null) _instance.Begin(door, ctx.Player);
            });

            // The local player is frozen while their own attempt is active. Any player is frozen
            // while their picking window is open, which is how remote pickers are held still.
            LycansMods.Shared.CanMoveRules.Decide(canMovePriority, owner, delegate (PlayerController p)
            {
                if (p == null) return LycansMods.Shared.CanMoveDecision.NoOpinion;
                if (p == PlayerController.Local && _instance != null && _instance._active) return LycansMods.Shared.CanMoveDecision.Deny;
                float until;
                return PickingUntil.TryGetValue(p.Index, out until) && Time.time < until ? LycansMods.Shared.CanMoveDecision.Deny : LycansMods.Shared.CanMoveDecision.NoOpinion;
            });
        }

        /// <summary>
        /// Requests carry a position, not a door reference, so the server takes the door nearest
        /// that point. It accepts the door only if it is locked, within 1 unit of the point and
        /// within 4.5 units of the player's real position; otherwise it returns null.
        /// </summary>
        private static Door FindDoor(PlayerController p, Vector3 at)
        {
            Door best = FindObjectsOfType<Door>().OrderBy(d => Vector3.Distance(d.transform.position, at)).FirstOrDefault();
            return best != null && best.IsLocked && Vector3.Distance(best.transform.position, at) <= 1f && Vector3.Distance(best.transform.position, p.transform.position) <= Reach + 1.5f ? best : null;
        }

        private static void ServerHit(PlayerController p, Vector3 at)
        {
            // The hit is dropped unless this runs on the server, the sender is a saboteur, their
            // picking window is still open and at least Pause seconds have passed since their last
            // accepted hit.
            if (p == null || !IsSaboteur(p) || p.Runner == null || !p.Runner.IsServer) return;
            float until, last;
            if (!PickingUntil.TryGetValue(p.Index, out until) || Time.time >= until) return;
            if (LastHit.TryGetValue(p.Index, out last) && Time.time - last < Pause) return;
            Door door = FindDoor(p, at);
            // Example with LockDamage 20: 30 HP becomes Max(1, 10) = 10, then Max(1, -10) = 1.
            // After that this check rejects every further hit.
            if (door == null || door.LockHp <= 1) return;

            // The throttle time is stored only when a hit actually lands.
            LastHit[p.Index] = Time.time;
            door.LockHp = Mathf.Max(1, door.LockHp - Plugin.LockDamage);
            // Because of the early return above, this branch runs only on the hit that brings the
            // lock down to 1, so the achievement is reported once per lock.
            if (door.LockHp <= 1)
            {
                LycansMods.Shared.Achievements.ReportTo(p, "inc", "saboteur_locks");
                LycansMods.Shared.Log.Info("[Saboteur] " + p.PlayerData.Username + " a affaibli un cadenas à 1 PV.");
            }
        }

        private static void ServerResult(PlayerController p, bool ok, Vector3 at)
        {
            // Every result closes the sender's picking window, success or not. A null sender
            // removes key -1, which matches no player.
            PickingUntil.Remove(p != null ? p.Index : -1);
            // Only a failure continues. Random.Range with integers excludes its upper bound, so
            // one of three door-hit sounds is broadcast at the door.
            if (ok || p == null || !IsSaboteur(p) || p.Runner == null || !p.Runner.IsServer) return;

            Door door = FindDoor(p, at);
            if (door != null) GameManager.Rpc_BroadcastFollowSound(p.Runner, "DOOR_HIT_" + Random.Range(1, 4), door.transform.position, 50f, 1f);
        }

        // -------------------------------------------------------------- le crochet

        private readonly List<Zone> _zones = new List<Zone>();
        /// <summary>
        /// This is the door being picked; null whenever no attempt is running.
        /// </summary>
        private Door _door;
        /// <summary>
        /// Where the player stood when the attempt began; moving more than 1.2 units from it
        /// cancels the attempt.
        /// </summary>
        private Vector3 _startPos;
        private bool _active;
        /// <summary>
        /// Number of checks completed in this attempt.
        /// </summary>
        private int _done;
        /// <summary>
        /// +1 means the needle sweeps clockwise from 0°, -1 means it sweeps counter-clockwise from
        /// 360°.
        /// </summary>
        private int _dir = 1;
        /// <summary>
        /// Seconds the needle takes for one full turn.
        /// </summary>
        private float _turn = 1.2f;
        /// <summary>
        /// -1 while waiting for the next check; otherwise the time the current sweep started.
        /// </summary>
        private float _checkStart;
        private float _nextCheck;
        private float _cooldownUntil;
        /// <summary>
        /// _flashUntil and _flashGood drive the ring tint after a check completes or fails;
        /// _shakeUntil drives the dial shake.
        /// </summary>
        private float _flashUntil;
        private bool _flashGood;
        private float _shakeUntil;

        /// <summary>
        /// Build creates these lazily on the first draw. _zone is created again by ZoneTexture for
        /// every new check and every hit.
        /// </summary>
        private Texture2D _ring;
        private Texture2D _zone;
        private Texture2D _dot;
        private Texture2D _plate;
        private Texture2D _pin;
        private Texture2D _pick;
        private Texture2D _keyhole;
        private Texture2D _ribbon;
        private GUIStyle _title;
        private GUIStyle _key;
        private GUIStyle _hint;

        /// <summary>
        /// A notch on the dial, in degrees on the same scale as Needle. Hit is set once the key is
        /// pressed inside it.
        /// </summary>
        private sealed class Zone
        {
            public float Start;
            public float Width;
            public bool Hit;
        }

        private void Begin(Door door, PlayerController p)
        {
            // Calls made while an attempt is running or during the cooldown are ignored.
            if (_active || Time.time < _cooldownUntil) return;
            _door = door;
            _startPos = p.transform.position;
            _active = true;
            _done = 0;
            // The first sweep starts 0.6 s after Begin.
            NewCheck(0.6f);
            // Picking is announced straight away so the server freezes the player and accepts
            // hits; the next renewal is scheduled half a second later.
            LycansMods.Shared.ActionRequests.Request(PickingAction, p, 1, door.transform.position);
            _nextPing = Time.time + 0.5f;
        }

        private void NewCheck(float delay)
        {
            _nextCheck = Time.time + delay;
            _checkStart = -1f;

            // Difficulty runs from 0 on the first check to 1 on the last. With Needed = 5: _done 0
            // gives a 1.25 s turn and a 46° notch, _done 2 gives 0.965 s and 33°, _done 4 gives
            // 0.68 s and 20°. With Needed at 1 or less, play starts at full difficulty.
            float difficulty = Needed > 1 ? _done / (float)(Needed - 1) : 1f;
            _turn = Mathf.Lerp(1.25f, 0.68f, difficulty);
            float width = Mathf.Lerp(46f, 20f, difficulty);
            // A reversed sweep becomes possible from the third check, and twin notches from the
            // fourth.
            _dir = _done >= 2 && Random.value < 0.5f ? -1 : 1;
            bool twin = _done >= 3 && Random.value < 0.5f;

            _zones.Clear();
            // Notches lie within 110–320° for clockwise sweeps and within 40–250° for
            // counter-clockwise ones. Either way the needle travels at least 110° before reaching
            // a notch.
            float arcStart = _dir > 0 ? 110f : 40f, arcEnd = _dir > 0 ? 320f : 250f;
            if (twin)
            {
                // The first notch is placed so the second still fits after a gap of at least 70°.
                // Example, width 20 clockwise: first lies in 110–210 and second lies in first+90
                // up to 300.
                float first = Random.Range(arcStart, arcEnd - width * 2f - 70f);
                float second = Random.Range(first + width + 70f, arcEnd - width);
                _zones.Add(new Zone { Start = first, Width = width });
                _zones.Add(new Zone { Start = second, Width = width });
            }
            else _zones.Add(new Zone { Start = Random.Range(arcStart, arcEnd - width), Width = width });
            _zone = ZoneTexture(_zones);
        }

        private void End(bool ok)
        {
            PlayerController p = PlayerController.Local;
            _active = false;
            // The result carries the door position so the server's FindDoor can locate the door
            // for the failure sound. The server's result handler also closes the picking window.
            if (p != null && _door != null) LycansMods.Shared.ActionRequests.Request(ResultAction, p, ok ? 1 : 0, _door.transform.position);
            // Only a failure starts the cooldown.
            if (!ok) _cooldownUntil = Time.time + Cooldown;
            _door = null;
        }

        /// <summary>
        /// Cancelling sends picking off instead of a result, so there is no failure sound and no
        /// cooldown.
        /// </summary>
        private void Cancel()
        {
            PlayerController p = PlayerController.Local;
            _active = false;
            _door = null;
            if (p != null) LycansMods.Shared.ActionRequests.Request(PickingAction, p, 0, Vector3.zero);
        }

        /// <summary>Angle courant de l'aiguille (0 = haut).</summary>
        private float Needle => _checkStart < 0f ? (_dir > 0 ? 0f : 360f) : (Time.time - _checkStart) / _turn * 360f * (_dir > 0 ? 1f : -1f) + (_dir <= 0 ? 360f : 0f);

        /// <summary>
        /// Time of the next picking renewal; Begin and Update keep it half a second ahead.
        /// </summary>
        private float _nextPing;

        private void Update()
        {
            if (!_active) return;
            PlayerController p = PlayerController.Local;
            // The attempt is cancelled if the player is gone, the door is unlocked, the role no
            // longer applies, the player has moved 1.2 units or the game has left Play.
            if (p == null || _door == null || !_door.IsLocked || !IsSaboteur(p) || Vector3.Distance(p.transform.position, _startPos) > 1.2f || GameManager.LocalGameState != GameState.EGameState.Play)
            {
                Cancel();
                return;
            }
            // Renewing every 0.5 s keeps the server's 1.5 s picking window open for the whole
            // attempt.
            if (Time.time >= _nextPing)
            {
                _nextPing = Time.time + 0.5f;
                LycansMods.Shared.ActionRequests.Request(PickingAction, p, 1, _door.transform.position);
            }

            if (_checkStart < 0f)
            {
                // Once the door reports 1 HP after at least one completed check, further hits
                // could no longer damage it, so the attempt ends early as a success.
                if (_door.LockHp <= 1 && _done > 0) { End(true); return; }
                if (Time.time >= _nextCheck)
                {
                    _checkStart = Time.time;
                    Tick("SAB_CHECK");
                }
                return;
            }

            // Needle is not wrapped. Clockwise it climbs from 0 past 360, and counter-clockwise it
            // falls from 360 below 0. Example: with a 1 s turn, 0.3 s into a clockwise sweep the
            // needle is at 108°.
            float needle = Needle;
            Zone inside = _zones.FirstOrDefault(z => !z.Hit && needle >= z.Start && needle <= z.Start + z.Width);
            if (Input.GetKeyDown(Plugin.LockKey))
            {
                // A press outside every unhit notch fails the whole attempt.
                if (inside == null) { Fail(); return; }
                inside.Hit = true;
                // A press counts as great when it lands in the first 30% of the notch along the
                // direction of travel. Counter-clockwise, the needle enters at the high end, hence
                // the 0.7. Example: a clockwise notch at 150° wide 40° is great up to 162°.
                bool good = _dir > 0 ? needle <= inside.Start + inside.Width * 0.3f : needle >= inside.Start + inside.Width * 0.7f;
                _zone = ZoneTexture(_zones);
                bool allHit = _zones.All(z => z.Hit);
                Tick(allHit ? "SAB_LOCK" : good ? "SAB_GREAT" : "SAB_GOOD");
                if (allHit)
                {
                    // Only when every notch of the check is hit does the client request a hit. The
                    // server decides whether it lands and how much damage it does.
                    _done++;
                    LycansMods.Shared.ActionRequests.Request(HitAction, PlayerController.Local, 0, _door.transform.position);
                    _flashGood = true;
                    _flashUntil = Time.time + 0.3f;
                    if (_done >= Needed) End(true);
                    else NewCheck(Pause);
                }
                return;
            }

            // le manquement tue la tentative
            foreach (Zone z in _zones)
            {
                if (z.Hit) continue;
                // A notch the needle has fully passed without a press ends the attempt. With twin
                // notches, this forces both to be hit in the same sweep.
                if (_dir > 0 ? needle > z.Start + z.Width : needle < z.Start) { Fail(); return; }
            }
        }

        /// <summary>
        /// The failure shows a red flash for Pause and a 0.4 s shake, then End starts the cooldown.
        /// </summary>
        private void Fail()
        {
            _flashGood = false;
            _flashUntil = Time.time + Pause;
            _shakeUntil = Time.time + 0.4f;
            Tick("SAB_FAIL");
            End(false);
        }

        private static void Tick(string key)
        {
            // Any exception from the audio call is swallowed, so a missing sound cannot break the
            // minigame.
            try { AudioManager.Play(key, AudioManager.MixerTarget.UI, 0.8f); } catch { }
        }

        // ------------------------------------------------------------------ affichage

        private void OnGUI()
        {
            bool flashing = Time.time < _flashUntil;
            // Drawing continues after an attempt ends while the flash lasts. The needle and
            // notches are drawn only while an attempt is active.
            if (!_active && !flashing) return;
            if (_ring == null) Build();

            float screenH = Screen.height;
            // The dial is 24% of the screen height, centred horizontally with its centre at 60% of
            // the height. The shake offsets it by up to 2% of its size.
            float size = screenH * 0.24f;
            Vector2 shake = Time.time < _shakeUntil ? Random.insideUnitCircle * size * 0.02f : Vector2.zero;
            Rect dial = new Rect((Screen.width - size) / 2f + shake.x, screenH * 0.6f - size / 2f + shake.y, size, size);

            // Font sizes are fixed from the screen height at the first draw and do not follow
            // later resolution changes.
            if (_title == null)
            {
                _title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(size * 0.085f), fontStyle = FontStyle.Bold };
                _key = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(size * 0.075f), fontStyle = FontStyle.Bold };
                _hint = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(screenH / 52f), wordWrap = true };
            }

            Rect plate = new Rect(dial.center.x - size * 0.45f, dial.y - size * 0.2f, size * 0.9f, size * 0.15f);
            GUI.color = Color.white;
            GUI.DrawTexture(plate, _plate);
            Shadowed(plate, LycansMods.Shared.Translations.Text("CROCHETAGE", "LOCKPICKING"), _title, Gold);

            // The ring turns pale gold after a completed check and red after a failure.
            GUI.color = flashing ? (_flashGood ? Color.Lerp(Color.white, GoldLight, 0.6f) : new Color(1f, 0.55f, 0.5f)) : Color.white;
            GUI.DrawTexture(dial, _ring);
            GUI.color = Color.white;
            if (_active && _zone != null) GUI.DrawTexture(dial, _zone);
            Pins(dial);

            if (_active)
            {
                // The GUI matrix is saved and restored so only the pick is rotated. The pick is
                // drawn upward from the pivot, so an angle of 0 points up.
                Matrix4x4 saved = GUI.matrix;
                Vector2 pivot = dial.center;
                GUIUtility.RotateAroundPivot(Needle, pivot);
                float length = size * 0.4f;
                float thickness = size * 0.07f;
                GUI.DrawTexture(new Rect(pivot.x - thickness / 2f, pivot.y - length, thickness, length), _pick);
                GUI.matrix = saved;
            }

            float hole = size * 0.2f;
            GUI.DrawTexture(new Rect(dial.center.x - hole / 2f, dial.center.y - hole / 2f, hole, hole), _keyhole);

            Rect ribbon = new Rect(dial.center.x - size * 0.32f, dial.yMax + size * 0.02f, size * 0.64f, size * 0.15f);
            GUI.DrawTexture(ribbon, _ribbon);
            GUI.color = Ink;
            GUI.Label(ribbon, KeyName(Plugin.LockKey), _key);
            GUI.color = Color.white;

            if (_door != null)
            {
                // The bar is scaled against 80 HP. Example: 40 HP fills half the bar with a colour
                // halfway between red and gold.
                int hp = Mathf.Max(0, _door.LockHp);
                Rect bar = new Rect(dial.center.x - size * 0.42f, plate.yMax + size * 0.015f, size * 0.84f, size * 0.035f);
                GUI.color = new Color(0.12f, 0.1f, 0.09f, 0.95f);
                GUI.DrawTexture(bar, Texture2D.whiteTexture);
                GUI.color = Color.Lerp(new Color(0.7f, 0.12f, 0.08f), Gold, hp / 80f);
                GUI.DrawTexture(new Rect(bar.x + 2f, bar.y + 2f, (bar.width - 4f) * Mathf.Clamp01(hp / 80f), bar.height - 4f), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // The twin-notch hint appears only during a sweep that has two notches.
            string hint = _active && _zones.Count > 1 && _checkStart >= 0f
                ? LycansMods.Shared.Translations.Text("Deux encoches : touche-les toutes les deux dans le même tour", "Two notches: hit both in the same turn")
                : LycansMods.Shared.Translations.Text("Appuie quand le crochet passe dans l'encoche dorée", "Press when the pick crosses the golden notch");
            Shadowed(new Rect(dial.center.x - size, ribbon.yMax + size * 0.03f, size * 2f, screenH * 0.04f), hint, _hint, Parchment);
        }

        /// <summary>
        /// Draws one pin per needed check, fanned across 80° about the dial's vertical axis at 30%
        /// of its width from the centre. Each pin is rotated to lie along its radius, and completed
        /// checks light up. A single pin sits on the axis.
        /// </summary>
        private void Pins(Rect dial)
        {
            float size = dial.width;
            float radius = size * 0.3f;
            int count = Needed;
            for (int i = 0; i < count; i++)
            {
                float angle = Mathf.Lerp(-40f, 40f, count > 1 ? i / (float)(count - 1) : 0.5f) * Mathf.Deg2Rad;
                Vector2 pos = dial.center + new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * radius;
                float w = size * 0.035f;
                float h = size * 0.075f;
                GUI.color = i < _done ? GoldLight : new Color(0.35f, 0.3f, 0.27f, 0.9f);
                Matrix4x4 saved = GUI.matrix;
                GUIUtility.RotateAroundPivot(-angle * Mathf.Rad2Deg, pos);
                GUI.DrawTexture(new Rect(pos.x - w / 2f, pos.y - h / 2f, w, h), _pin);
                GUI.matrix = saved;
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// A black copy of the text is drawn 2 px down and right, then the coloured text on top.
        /// </summary>
        private static void Shadowed(Rect r, string text, GUIStyle style, Color color)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, style);
            GUI.color = color;
            GUI.Label(r, text, style);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Space gets a translated name; any other key shows its enum name in upper case.
        /// </summary>
        private static string KeyName(KeyCode k)
        {
            if (k == KeyCode.Space) return LycansMods.Shared.Translations.Text("ESPACE", "SPACE");
            return k.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Two Perlin octaves are weighted 0.6 and 0.4, giving a value of about 0 to 1. Each octave
        /// is stretched more along x than y, which produces streaks.
        /// </summary>
        private static float Grain(int x, int y) =>
            Mathf.PerlinNoise(x * 0.04f, y * 0.35f) * 0.6f + Mathf.PerlinNoise(x * 0.2f, y * 0.9f) * 0.4f;

        // ------------------------------------------------------------------ textures

        private void Build()
        {
            // Pixels map to -1..1. Inside radius 0.8 is a wood face with a dark groove at 0.71.
            // From 0.8 to 0.97 is a metal rim with 12 gold studs at radius 0.885. Everything
            // outside is transparent.
            _ring = new Texture2D(256, 256, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f * 2f - 1f;
                    float v = (y + 0.5f) / 256f * 2f - 1f;
                    float dist = new Vector2(u, v).magnitude;
                    float angle = Mathf.Atan2(u, v);
                    Color c = new Color(0f, 0f, 0f, 0f);
                    if (dist < 0.8f)
                    {
                        // Grain is sampled in polar coordinates, so the streaks follow the circle.
                        float grain = Grain(Mathf.RoundToInt(angle * 40f + 200f), Mathf.RoundToInt(dist * 120f));
                        c = Color.Lerp(Wood * 0.75f, Wood * 1.25f, grain) * Mathf.Lerp(1.1f, 0.7f, dist / 0.8f);
                        c.a = 0.96f;
                        if (Mathf.Abs(dist - 0.71f) < 0.012f) c = Color.Lerp(c, Color.black, 0.6f);
                    }
                    else if (dist < 0.97f)
                    {
                        float light = 0.5f + 0.5f * v;
                        // A sine across the rim's width gives it a rounded bevel, brighter toward
                        // the top of the texture.
                        c = Color.Lerp(new Color(0.16f, 0.16f, 0.17f), new Color(0.48f, 0.47f, 0.46f), light * Mathf.Sin((dist - 0.8f) / 0.17f * Mathf.PI));
                        c.a = 1f;
                        for (int s = 0; s < 12; s++)
                        {
                            float studAngle = s / 12f * Mathf.PI * 2f;
                            Vector2 stud = new Vector2(Mathf.Sin(studAngle), Mathf.Cos(studAngle)) * 0.885f;
                            float studDist = (new Vector2(u, v) - stud).magnitude;
                            if (studDist < 0.035f) c = Color.Lerp(Gold, GoldLight, 1f - studDist / 0.035f);
                        }
                        if (dist < 0.815f || dist > 0.955f) c = Color.Lerp(c, Color.black, 0.5f);
                    }
                    _ring.SetPixel(x, y, c);
                }
            }
            _ring.Apply();

            _dot = Disc(64);
            _plate = Panel(256, 48, Wood, Gold);
            _ribbon = Panel(192, 48, Parchment, new Color(0.55f, 0.38f, 0.18f));

            // The pin is a 16×32 capsule. dy stays 0 over the middle 16 rows, so only the ends are
            // rounded, and alpha falls off sharply at the edge.
            _pin = new Texture2D(16, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    float dx = Mathf.Abs(x - 7.5f) / 7.5f;
                    float dy = Mathf.Max(0f, Mathf.Abs(y - 15.5f) - 8f) / 7.5f;
                    float alpha = Mathf.Clamp01((1f - new Vector2(dx, dy).magnitude) * 4f);
                    _pin.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            _pin.Apply();

            // The pick has a thin shaft, a brown handle in the lowest 34 rows (the end drawn at
            // the pivot) and a slanted hook in the top rows at the tip.
            _pick = new Texture2D(16, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    float shaft = Mathf.Clamp01(1f - Mathf.Abs(x - 7.5f) / 1.6f);
                    float hook = y > 112 && x >= 7 && x <= 13 && Mathf.Abs(y - 112 - (x - 7) * 1.2f) < 2.2f ? 1f : 0f;
                    float handle = y < 34 ? Mathf.Clamp01(1f - Mathf.Abs(x - 7.5f) / 4.5f) : 0f;
                    float alpha = Mathf.Max(shaft * (y >= 30 ? 1f : 0f), Mathf.Max(hook, handle));
                    Color c = y < 34 ? new Color(0.5f, 0.32f, 0.16f) : Color.Lerp(new Color(0.62f, 0.64f, 0.68f), Color.white, shaft);
                    _pick.SetPixel(x, y, new Color(c.r, c.g, c.b, alpha));
                }
            }
            _pick.Apply();

            // A metal disc with a gold rim, with a dark keyhole cut from a circle above a tapering
            // slot.
            _keyhole = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 32f - 1f;
                    float v = (y + 0.5f) / 32f - 1f;
                    float dist = new Vector2(u, v).magnitude;
                    Color c = new Color(0f, 0f, 0f, 0f);
                    if (dist < 0.95f) c = Color.Lerp(new Color(0.2f, 0.2f, 0.21f), new Color(0.5f, 0.49f, 0.47f), 0.5f + 0.5f * v);
                    if (dist < 0.95f && dist > 0.85f) c = Gold * 0.8f;
                    bool hole = new Vector2(u, v - 0.18f).magnitude < 0.22f
                        || (Mathf.Abs(u) < 0.1f + (0.08f - v * 0.1f) && v < 0.1f && v > -0.55f);
                    if (hole) c = new Color(0.02f, 0.01f, 0.01f);
                    if (dist < 0.95f) c.a = 1f;
                    _keyhole.SetPixel(x, y, c);
                }
            }
            _keyhole.Apply();
        }

        private static Texture2D Disc(int n)
        {
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // A white disc of radius 0.98 whose alpha falls from 1 to 0 over about 1/30 of
                    // the radius.
                    float dist = new Vector2((x + 0.5f) / n * 2f - 1f, (y + 0.5f) / n * 2f - 1f).magnitude;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((0.98f - dist) * 30f)));
                }
            }
            tex.Apply();
            return tex;
        }

        private static Texture2D Panel(int w, int h, Color fill, Color border)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // Corners are cut diagonally; example: h = 48 gives a 12-pixel cut.
            int corner = h / 4;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int edgeX = Mathf.Min(x, w - 1 - x);
                    int edgeY = Mathf.Min(y, h - 1 - y);
                    if (edgeX + edgeY < corner)
                    {
                        tex.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
                        continue;
                    }
                    // A 3-pixel border follows the edges and the cut corners. The grained fill is
                    // slightly lighter toward the top.
                    Color c = edgeX < 3 || edgeY < 3 || edgeX + edgeY < corner + 3
                        ? border
                        : Color.Lerp(fill * 0.85f, fill * 1.1f, Grain(x, y)) * (0.92f + 0.08f * y / h);
                    c.a = 1f;
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();
            return tex;
        }

        private Texture2D ZoneTexture(List<Zone> zones)
        {
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            Color clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f * 2f - 1f;
                    float v = (y + 0.5f) / 256f * 2f - 1f;
                    float dist = new Vector2(u, v).magnitude;
                    // Atan2(u, v) gives 0° at the top, increasing clockwise after wrapping to
                    // 0–360. This is the same scale as Needle and the GUI rotation, so each notch
                    // is drawn where the needle meets it.
                    float angle = Mathf.Repeat(Mathf.Atan2(u, v) * Mathf.Rad2Deg, 360f);
                    Color c = clear;
                    // Notches are drawn only in the band between radii 0.62 and 0.8, with alpha
                    // fading over 0.03 at both edges.
                    if (dist > 0.62f && dist < 0.8f)
                    {
                        foreach (Zone z in zones)
                        {
                            if (angle < z.Start || angle > z.Start + z.Width) continue;
                            float along = (angle - z.Start) / z.Width;
                            // This uses the same 30% rule as the press check in Update, so the
                            // light-gold part marks where a press counts as great.
                            bool sweet = _dir > 0 ? along <= 0.3f : along >= 0.7f;
                            float edge = Mathf.Clamp01(Mathf.Min(dist - 0.62f, 0.8f - dist) / 0.03f);
                            c = z.Hit ? new Color(0.45f, 0.75f, 0.4f, 0.9f * edge) : sweet ? GoldLight : Gold;
                            if (!z.Hit) c.a = edge;
                        }
                    }
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();
            return tex;
        }
    }
}
