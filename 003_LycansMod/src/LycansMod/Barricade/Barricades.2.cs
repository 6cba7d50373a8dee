/*
 * Runs barricade building and damage for the openings in Spots.All, keeping per-spot state in
 * static dictionaries that every peer updates the same way. The server decides: ServerStart,
 * ServerCancel, ServerTick and ServerHit check conditions and then broadcast action requests, and
 * the OnBuild, OnStop and OnHp handlers change Building and Hp on each peer that runs them. Each
 * frame Update advances builds when this peer is the server, redraws the boards of spots under
 * construction, sends a cancel when the local player lets go of the item key, and shows a
 * placement hint. Clear resets the shared state and destroys the board objects.
 */
using System.Collections.Generic;
using System.Linq;
using Fusion;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LycansMod.Barricade
{
    /// <summary>Barricading openings with planks: hold the item key near a free opening
    /// and the boards go up one by one. Hitting a barricade damages it.</summary>
    internal sealed class Barricades : MonoBehaviour
    {
        /// <summary>
        /// Names for requests sent through ActionRequests; BuildAction and StopAction carry a spot
        /// index, HpAction a packed index and HP, and CancelAction a zero.
        /// </summary>
        internal const string BuildAction = "barricade.build";
        internal const string StopAction = "barricade.stop";
        internal const string CancelAction = "barricade.cancel";
        internal const string HpAction = "barricade.hp";
        internal const string HitAction = "barricade.hit";

        /// <summary>
        /// Board count per barricade; it splits the build time into equal strokes and the HP range
        /// into equal shares of visible boards, and it must match the three board children made in
        /// BuildVisual.
        /// </summary>
        internal const int Planks = 3;
        private const float KickCooldown = 0.75f;
        private const float Reach = 2.2f;
        private const float HitReach = 2.8f;

        /// <summary>
        /// Set in Awake; the static handlers reach it through ?. so an event that arrives with no
        /// instance still updates state, just without drawing.
        /// </summary>
        internal static Barricades Instance;

        /// <summary>HP per spot (0 = not barricaded). State, known by everyone.</summary>
        private static readonly Dictionary<int, int> Hp = new Dictionary<int, int>();
        /// <summary>Spot currently being built: spot -> (player, start).</summary>
        private static readonly Dictionary<int, Build> Building = new Dictionary<int, Build>();

        /// <summary>
        /// Board object per spot, created lazily by Refresh and destroyed only by Clear.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Visuals = new Dictionary<int, GameObject>();
        /// <summary>
        /// Time of each player's last accepted hit, for the KickCooldown check in ServerHit.
        /// </summary>
        private static readonly Dictionary<PlayerRef, float> LastKick = new Dictionary<PlayerRef, float>();
        private Gizmo _hintGizmo;
        /// <summary>
        /// Cached layer of a door collider; -1 means not resolved yet, so DoorLayer retries the
        /// lookup.
        /// </summary>
        private int _layer = -1;

        /// <summary>
        /// Per-spot build record; Strokes counts the hammer blows the server has already played,
        /// and CancelSent stops the local client from sending more than one cancel.
        /// </summary>
        private sealed class Build
        {
            public PlayerRef Player;
            public float Start;
            public int Strokes;
            public bool CancelSent;
        }

        private void Awake() { Instance = this; }

        internal static bool IsBuilding(PlayerController player)
        {
            return player != null && Building.Values.Any(b => b.Player == player.Ref);
        }

        /// <summary>
        /// Spots that were never built or hit report 0 HP.
        /// </summary>
        internal static int HpOf(int index) { return Hp.TryGetValue(index, out var hp) ? hp : 0; }
        internal static bool IsUp(int index) { return Hp.TryGetValue(index, out var hp) && hp > 0; }

        /// <summary>Closest opening in front of the player (Center within 2.2 m and the gaze).</summary>
        internal static int FreeSpotNear(PlayerController player)
        {
            if (player == null) return -1;
            int best = -1;
            // Starting at Reach means only spots closer than 2.2 m can win; each accepted spot
            // tightens the bound, so the nearest qualifying one is returned.
            float bestDist = Reach;
            for (int i = 0; i < Spots.All.Count; i++)
            {
                // Spots already barricaded or under construction are never offered.
                if (IsUp(i) || Building.ContainsKey(i)) continue;
                // Distance is taken from one metre above the player's feet and flattened to the
                // horizontal, so height differences don't count.
                var to = Spots.All[i].Center - (player.transform.position + Vector3.up);
                to.y = 0;
                float d = to.magnitude;
                if (d >= bestDist) continue;
                // Very close, or in front of the player.
                if (d < 0.6f || Vector3.Dot(player.transform.forward, to.normalized) > 0.3f)
                {
                    // A dot product above 0.3 accepts directions within roughly 72 degrees of the
                    // player's facing; under 0.6 m the direction is ignored.
                    best = i;
                    bestDist = d;
                }
            }
            return best;
        }

        // ---- Server side ----

        internal static void ServerStart(PlayerController player)
        {
            int spot = FreeSpotNear(player);
            // The spot is recomputed on the server from its own view of the player, and a player
            // who is already building gets no second spot.
            if (spot < 0 || IsBuilding(player) || GameManager.State.Current != GameState.EGameState.Play) return;
            // Nothing changes here; Building is filled only when the broadcast BuildAction reaches
            // OnBuild.
            ActionRequests.Broadcast(BuildAction, player, spot);
        }

        internal static void ServerCancel(PlayerController player)
        {
            // Iterates a snapshot so Building can change during the loop without breaking the
            // enumeration.
            foreach (var pair in Building.ToList())
                if (pair.Value.Player == player.Ref)
                    ActionRequests.Broadcast(StopAction, player, pair.Key);
        }

        private void ServerTick()
        {
            foreach (var pair in Building.ToList())
            {
                var build = pair.Value;
                var player = PlayerRegistry.GetPlayer(build.Player);
                // The build is abandoned when the builder is gone, dies, no longer holds planks,
                // or the game leaves Play; this also covers a key release the client never
                // reported.
                bool stillHolding = player != null && player.Item is PlanksItem;
                if (player == null || player.IsDead || !stillHolding || GameManager.State.Current != GameState.EGameState.Play)
                {
                    // Removed locally so the loop does not revisit it; the StopAction tells the
                    // other peers, and a missing player gets no broadcast.
                    Building.Remove(pair.Key);
                    if (player != null) ActionRequests.Broadcast(StopAction, player, pair.Key);
                    continue;
                }

                float elapsed = Time.time - build.Start;
                // Strokes due so far: one at the start, then one per BuildSeconds/Planks. With
                // BuildSeconds 3, elapsed 1.5 s gives floor(1.5/1)+1 = 2, and from 2 s on Min caps
                // it at 3.
                int expected = Mathf.Min(Planks, Mathf.FloorToInt(elapsed / (Plugin.BuildSeconds / Planks)) + 1);
                // The while loop catches up when several strokes fall within one frame, so each
                // plank gets exactly one blow.
                while (build.Strokes < expected)
                {
                    build.Strokes++;
                    // Hammer blows, heard by everyone.
                    GameManager.Rpc_BroadcastFollowSound(player.Runner, "HAMMER", Spots.All[pair.Key].Center, 25f, 0.9f);
                    CustomAnimations.Play(player, "punching");
                }

                // The build completes only once the full BuildSeconds have passed, after the last
                // stroke.
                if (elapsed < Plugin.BuildSeconds) continue;
                // The item is read before removal and destroyed after the HP broadcast, and only
                // while it and its network object still exist.
                var carried = player.Item;
                Building.Remove(pair.Key);
                // Index and HP are packed as index*1000+hp, so spot 4 at 100 HP sends 4100; OnHp
                // splits it back, which holds only while HP stays below 1000.
                ActionRequests.Broadcast(HpAction, player, pair.Key * 1000 + Plugin.MaxHp);
                if (carried != null && carried.Object != null) carried.DestroyItem();
                Log.Info("[Barricade] " + player.PlayerData.Username + " barricade l'emplacement #" + (pair.Key + 1) + ".");
            }
        }

        // ---- Hits ----

        internal static void ServerHit(PlayerController player, int index)
        {
            if (player == null || player.IsDead || player.IsTrapped) return;
            if (!IsUp(index) || GameManager.State.Current != GameState.EGameState.Play) return;
            // Starving villagers cannot hit; this check applies to no other role.
            if (player.Role == PlayerController.PlayerRole.Villager && player.IsStarving()) return;

            var spot = Spots.All[index];
            // Reach here is a straight 3D distance from chest height, widened by half the
            // opening's width so that wide openings can be hit near their edges.
            if (Vector3.Distance(player.transform.position + Vector3.up, spot.Center) > HitReach + spot.width / 2f) return;

            // Each player lands at most one hit per 0.75 s; rejected attempts do not reset the
            // timer.
            if (LastKick.TryGetValue(player.Ref, out float last) && Time.time - last < KickCooldown) return;
            LastKick[player.Ref] = Time.time;

            player.Rpc_KickAnimation();
            var center = spot.Center;
            // Integer Random.Range excludes its upper bound, so one of DOOR_HIT_1 to DOOR_HIT_3
            // plays.
            GameManager.Rpc_BroadcastFollowSound(player.Runner, "DOOR_HIT_" + UnityEngine.Random.Range(1, 4), center, 50f, 1f);

            // Each accepted hit costs the attacker hunger and removes HP, both at wolf or human
            // rates.
            player.Starve(player.IsWolf ? Plugin.WolfHunger : Plugin.HumanHunger);
            // Hp[index] is safe to read because IsUp found the key above; the result is floored at
            // zero.
            int left = Mathf.Max(0, Hp[index] - (player.IsWolf ? Plugin.WolfDamage : Plugin.HumanDamage));
            if (left == 0)
                GameManager.Rpc_BroadcastFollowSound(player.Runner, "LOCK_BREAK", center, 50f, 1f);
            // A zero-HP broadcast leaves the entry at 0, which IsUp treats as open, so the spot
            // can be barricaded again.
            ActionRequests.Broadcast(HpAction, player, index * 1000 + left);
        }

        // ---- Applying the events (everyone) ----

        internal static void OnBuild(PlayerController player, int index)
        {
            // The range check guards the Spots.All lookups in Refresh and ServerTick; Start is
            // each peer's own Time.time on receipt, and a repeated event restarts the record.
            if (player == null || index < 0 || index >= Spots.All.Count) return;
            Building[index] = new Build { Player = player.Ref, Start = Time.time };
            Instance?.Refresh(index);
        }

        internal static void OnStop(int index)
        {
            // Removing a missing key has no effect, so a stop that arrives after the server
            // already dropped the build is harmless.
            Building.Remove(index);
            Instance?.Refresh(index);
        }

        internal static void OnHp(int value)
        {
            // Reverses the packing, so 4100 gives index 4 and 100 HP.
            int index = value / 1000;
            int hp = value % 1000;
            if (index < 0 || index >= Spots.All.Count) return;
            // An HP event also ends any build on that spot, which is how a finished build is
            // cleared on the other peers.
            Building.Remove(index);
            Hp[index] = hp;
            Instance?.Refresh(index);
        }

        internal static void Clear()
        {
            Hp.Clear();
            Building.Clear();
            LastKick.Clear();
            // These maps are static and outlive this component, so Clear is what resets them
            // between games.
            foreach (var go in Visuals.Values) if (go != null) Destroy(go);
            Visuals.Clear();
        }

        private void Update()
        {
            var runner = GameManager.Instance != null ? GameManager.Instance.Runner : null;
            // Only the server peer advances builds, and clients mirror the broadcast results;
            // spots that leave Building are not redrawn each frame, because OnStop and OnHp
            // refresh them once.
            if (runner != null && runner.IsServer) ServerTick();

            // Progress visuals, and sending "cancel" when the key is released.
            foreach (int index in Building.Keys.ToList()) Refresh(index);
            LocalHold();
            ShowHint();
        }

        private void ShowHint()
        {
            var local = PlayerController.Local;
            // The hint needs the local player to hold planks, not be building, and have a valid
            // network object, which mirrors what the planks' CanUseItem checks.
            bool shown = local != null && local.Object != null && local.Object.IsValid
                && local.Item is PlanksItem && !IsBuilding(local);
            int spot = shown ? FreeSpotNear(local) : -1;
            if (spot < 0) { _hintGizmo?.Hide(); return; }
            // The gizmo is created on first need and then reused, moved onto the chosen spot each
            // frame.
            _hintGizmo = _hintGizmo ?? new Gizmo("BarricadeHint", new Color(1f, 0.85f, 0.4f, 0.35f));
            _hintGizmo.Show(Spots.All[spot]);
        }

        /// <summary>Release the hold = cancel, locally, if we know it; otherwise the server
        /// notices on its own, as soon as it no longer sees the planks.</summary>
        private static void LocalHold()
        {
            var player = PlayerController.Local;
            if (player == null) return;
            foreach (var build in Building.Values.ToList())
            {
                // CancelSent makes this fire once per build; the record itself stays until a stop
                // or HP event removes it.
                if (build.Player != player.Ref || build.CancelSent) continue;
                if (HoldingItemKey()) continue;
                build.CancelSent = true;
                // The request names no spot; ServerCancel stops every build that the player owns.
                ActionRequests.Request(CancelAction, player, 0);
            }
        }

        private static bool HoldingItemKey()
        {
            try { return Managers.InputManager.Instance.GetInputAction(Managers.InputActionName.ItemAction).IsPressed(); }
            catch (System.Exception) { return true; } // When in doubt, rather believe that the hold continues.
        }

        private void Refresh(int index)
        {
            int planks = 0;
            if (Building.TryGetValue(index, out var build))
            {
                // During a build the board count uses the same formula as the server's strokes, so
                // a board appears with each hammer blow.
                planks = Mathf.Clamp(Mathf.FloorToInt((Time.time - build.Start) / (Plugin.BuildSeconds / Planks)) + 1, 0, Planks);
            }
            else if (Hp.TryGetValue(index, out int hp) && hp > 0)
            {
                // After a build, boards reflect the remaining HP, rounded up and never below one:
                // with MaxHp 100, 40 HP gives ceil(1.2) = 2 boards.
                planks = Mathf.Clamp(Mathf.CeilToInt(hp * Planks / (float)Plugin.MaxHp), 1, Planks);
            }

            // The collider blocks only a finished barricade with HP left, never one still being
            // built.
            bool solid = !Building.ContainsKey(index) && IsUp(index);
            if (!Visuals.TryGetValue(index, out var go) || go == null)
            {
                // No object is created for a spot that has nothing to show.
                if (planks == 0) return;
                go = Visuals[index] = BuildVisual(index);
            }

            // Child order is BuildVisual's add order with the top board first, so boards appear
            // from the top down and the lowest ones vanish first as HP drops.
            for (int i = 0; i < Planks; i++) go.transform.GetChild(i).gameObject.SetActive(i < planks);
            go.GetComponent<BoxCollider>().enabled = solid;
            go.SetActive(planks > 0);
        }

        private GameObject BuildVisual(int index)
        {
            var spot = Spots.All[index];
            var go = new GameObject("Barricade_" + (index + 1));
            go.transform.SetPositionAndRotation(spot.position, spot.Rotation);

            var dark = new Color(0.45f, 0.30f, 0.17f);
            var pale = new Color(0.36f, 0.24f, 0.13f);
            // Boards are 15 cm wider than the opening so they overlap its sides, while the
            // collider matches the opening's width and is 25 cm deep.
            float w = spot.width + 0.15f;
            float h = spot.height;
            ItemVisuals.AddPart(go.transform, new ItemVisuals.Part(PrimitiveType.Cube,
                new Vector3(0, h * 0.68f, 0), new Vector3(w, 0.20f, 0.04f), dark, new Vector3(0, 0, 7f)));
            ItemVisuals.AddPart(go.transform, new ItemVisuals.Part(PrimitiveType.Cube,
                new Vector3(0, h * 0.45f, 0), new Vector3(w, 0.20f, 0.04f), pale, new Vector3(0, 0, -9f)));
            ItemVisuals.AddPart(go.transform, new ItemVisuals.Part(PrimitiveType.Cube,
                new Vector3(0, h * 0.22f, 0), new Vector3(w, 0.20f, 0.04f), dark, new Vector3(0, 0, 4f)));

            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0, h / 2f, 0);
            box.size = new Vector3(spot.width, h, 0.25f);
            go.AddComponent<BarricadeTag>().Index = index;

            // All children take a door collider's layer; if no door is found they keep the default
            // layer.
            int layer = DoorLayer();
            if (layer >= 0) foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            return go;
        }

        private int DoorLayer()
        {
            if (_layer < 0)
            {
                // FindObjectOfType scans the whole scene, so the result is cached; a failed lookup
                // leaves -1 and is retried by the next BuildVisual.
                var door = FindObjectOfType<Door>();
                var collider = door != null ? door.GetComponentInChildren<Collider>() : null;
                _layer = collider != null ? collider.gameObject.layer : -1;
            }
            return _layer;
        }

        /// <summary>Progress bar for the local player's build.</summary>
        private void OnGUI()
        {
            var local = PlayerController.Local;
            if (local == null) return;
            foreach (var build in Building.Values)
            {
                if (build.Player != local.Ref) continue;
                // The bar fills with the fraction of BuildSeconds elapsed, clamped to 1, and sits
                // centred at 62% of screen height, a quarter of the screen wide.
                float t = Mathf.Clamp01((Time.time - build.Start) / Plugin.BuildSeconds);
                float w = Screen.width * 0.25f;
                float h = 18;
                var rect = new Rect((Screen.width - w) / 2f, Screen.height * 0.62f, w, h);
                GUI.Box(rect, "");
                // GUI.color is global IMGUI state, so it is reset to white after the fill to keep
                // the label and later GUI untinted.
                GUI.color = new Color(0.85f, 0.65f, 0.30f);
                GUI.DrawTexture(new Rect(rect.x + 2, rect.y + 2, (w - 4) * t, h - 4), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(new Rect(rect.x, rect.y - 22, w, 20),
                    Translations.Text("Barricade en cours… (maintiens la touche)", "Barricading… (hold the key)"));
            }
        }
    }
}
