/*
 * Keeps the state of plank barricades on fixed map spots and of portal repairs, and drives both
 * over the network. A build starts on the server in ServerStart and goes out as the build action.
 * ServerTick, run only on the server, plays hammer strokes and either aborts the build or finishes
 * it into a stop or HP action. ServerHit lowers HP through the same HP action. OnBuild, OnStop and
 * OnHp write these changes into static dictionaries keyed by spot index, or by PortalKey plus the
 * portal index for repairs. Update then refreshes visuals, the hint and the progress bar every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Barricade
{
    /// <summary>Barricades : un faisceau de planches obstrue un point fixe de la map.</summary>
    internal sealed class Barricades : MonoBehaviour
    {
        /// <summary>
        /// Action names passed to ActionRequests. The build action carries the key and the duration
        /// in the vector's x. The HP action packs index * PortalKey + hp into one int.
        /// </summary>
        internal const string BuildAction = "barricade.build";
        internal const string StopAction = "barricade.stop";
        internal const string CancelAction = "barricade.cancel";
        internal const string HpAction = "barricade.hp";
        internal const string HitAction = "barricade.hit";
        /// <summary>
        /// Planks per barricade. It sets both the hammer strokes per build and the most planks
        /// shown.
        /// </summary>
        internal const int Planks = 3;
        /// <summary>
        /// Offset that separates portal keys from spot indexes in Building. It is also the
        /// multiplier that packs a spot with its HP, so HP must stay below 1000.
        /// </summary>
        internal const int PortalKey = 1000;
        /// <summary>
        /// LastKick enforces this per-player gap between hits. Reach bounds the horizontal distance
        /// to a free spot. HitReach plus half the spot width bounds the distance for a hit.
        /// </summary>
        private const float KickCooldown = 0.75f;
        private const float Reach = 2.2f;
        private const float HitReach = 2.8f;

        /// <summary>
        /// Set in Awake. The static OnBuild, OnStop and OnHp refresh visuals through it and skip
        /// the refresh while it is null.
        /// </summary>
        internal static Barricades Instance;
        private Gizmo _hintGizmo;

        private void Awake()
        {
            Instance = this;
        }

        internal static bool IsBuilding(PlayerController player)
        {
            // ServerStart refuses a player with any pending build here, so one player holds at
            // most one build at a time.
            return player != null && Building.Values.Any(b => b.Player == player.Ref);
        }

        internal static int HpOf(int index)
        {
            // A spot that was never barricaded reads as zero.
            return Hp.TryGetValue(index, out int v) ? v : 0;
        }

        internal static bool IsUp(int index) => Hp.TryGetValue(index, out int v) && v > 0;

        /// <summary>Le portail endommagé à portée, pour le réparer avec les planches — -1 sinon.</summary>
        internal static int PortalToRepair(PlayerController player)
        {
            // A portal that already has a repair entry in Building reports -1, so at most one
            // repair per portal is started.
            int index = RoleHooks.DamagedPortalNear(player);
            return index < 0 || Building.ContainsKey(PortalKey + index) ? -1 : index;
        }
        private static Vector3 CenterOf(int index)
        {
            // Spot indexes give the spot center. Portal keys give the portal position raised by
            // one unit.
            return index < PortalKey ? Spots.All[index].Center
                : RoleHooks.PortalPosition(index - PortalKey) + Vector3.up;
        }

        /// <summary>L'emplacement libre le plus proche du regard, à portée — -1 sinon.</summary>
        internal static int FreeSpotNear(PlayerController player)
        {
            if (player == null) return -1;
            int best = -1;
            // Starting at Reach, only spots closer than 2.2 count. Each accepted spot lowers the
            // limit, so the nearest one wins.
            float bestDistance = Reach;
            for (int i = 0; i < Spots.All.Count; i++)
            {
                if (IsUp(i) || Building.ContainsKey(i)) continue;
                // The distance is horizontal: it is measured from one unit above the feet, then y
                // is zeroed.
                Vector3 delta = Spots.All[i].Center - (player.transform.position + Vector3.up);
                delta.y = 0f;
                float distance = delta.magnitude;
                if (distance >= bestDistance) continue;
                // Beyond 0.6 units the spot must be in front, with a dot above 0.3. A spot 1.5
                // units straight behind gives -1 and is skipped, while one 0.5 units behind is
                // taken anyway.
                if (distance >= 0.6f && Vector3.Dot(player.transform.forward, delta.normalized) <= 0.3f)
                {
                    continue;
                }
                best = i;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>Lance la pose : refusé si rien n'est libre à portée, ou déjà en cours.</summary>
        internal static void ServerStart(PlayerController player)
        {
            // A free spot wins over a damaged portal. A portal is encoded as PortalKey plus its
            // index, so portal 2 becomes 1002.
            int spot = FreeSpotNear(player);
            if (spot < 0)
            {
                int portal = PortalToRepair(player);
                spot = portal < 0 ? -1 : PortalKey + portal;
            }
            if (spot < 0 || IsBuilding(player) || GameManager.State.Current != GameState.EGameState.Play)
            {
                return;
            }
            // Build speed divides the time: with BuildSeconds 4 and speed 2, the build lasts 2
            // seconds.
            float duration = Plugin.BuildSeconds / RoleHooks.BuildSpeed(player);
            ActionRequests.Broadcast(BuildAction, player, spot, new Vector3(duration, 0f, 0f));
        }

        /// <summary>Arrête les poses en cours du joueur.</summary>
        internal static void ServerCancel(PlayerController player)
        {
            // Building itself is not changed here; OnStop removes the entry when the stop is
            // applied.
            foreach (KeyValuePair<int, Build> entry in Building.ToList())
            {
                if (entry.Value.Player == player.Ref)
                {
                    if (entry.Value.Item != null) entry.Value.Item.ItemQuantity = 1;   // les planches restent, leur usage aussi
                    ActionRequests.Broadcast(StopAction, player, entry.Key, default(Vector3));
                }
            }
        }

        /// <summary>
        /// Server only. Each build is either dropped, advanced by strokes, or completed once its
        /// duration has passed.
        /// </summary>
        private void ServerTick()
        {
            // Copie : on retire des entrées en chemin.
            foreach (KeyValuePair<int, Build> entry in Building.ToList())
            {
                Build build = entry.Value;
                PlayerController builder = PlayerRegistry.GetPlayer(build.Player);
                // The builder must still hold planks and be alive, so switching items or dying
                // aborts the build.
                bool ok = builder != null && builder.Item is PlanksItem && !builder.IsDead;
                if (!ok || GameManager.State.Current != GameState.EGameState.Play)
                {
                    Building.Remove(entry.Key);
                    // Quantity goes back to 1 so the planks can be used again after the aborted
                    // build.
                    if (build.Item != null) build.Item.ItemQuantity = 1;
                    if (builder != null)
                    {
                        ActionRequests.Broadcast(StopAction, builder, entry.Key, default(Vector3));
                    }
                    continue;
                }

                // Les coups se lisent sur la durée : le premier part aussitôt, les
                // autres à intervalles réguliers.
                float elapsed = Time.time - build.Start;
                // Strokes due so far: one at once, then one per third of the duration. With
                // Duration 3, elapsed 0 gives 1, elapsed 1.0 gives 2, and elapsed 2.0 or more
                // gives 3, capped by Planks.
                int shouldBe = Mathf.Min(Planks, Mathf.FloorToInt(elapsed / (build.Duration / Planks)) + 1);
                // A loop, not an if, so that every stroke still sounds when several thresholds
                // pass within one long frame.
                while (build.Strokes < shouldBe)
                {
                    build.Strokes++;
                    GameManager.Rpc_BroadcastFollowSound(builder.Runner, "HAMMER", CenterOf(entry.Key), 25f, 0.9f);
                    CustomAnimations.Play(builder, "punching");
                }
                if (elapsed < build.Duration)
                {
                    continue;
                }
                // The item is read from the builder's hand before the entry is removed.
                Item item = builder.Item;
                Building.Remove(entry.Key);
                if (entry.Key >= PortalKey)
                {
                    // Le portail est réparé : les planches partent.
                    int portal = entry.Key - PortalKey;
                    RoleHooks.RepairPortal(portal);
                    // Portals get no HP entry here, so only a stop is broadcast to end the build
                    // on every peer.
                    ActionRequests.Broadcast(StopAction, builder, entry.Key, default(Vector3));
                    if (item != null && item.Object != null)
                    {
                        item.DestroyItem();
                    }
                    Achievements.ReportTo(builder, "inc", "portals_repaired", 1L);
                    Achievements.ReportTo(builder, "inc", "game.portals_repaired", 1L);
                    Log.Info($"[Barricade] {builder.PlayerData.Username} répare le portail #{portal + 1}.");
                }
                else
                {
                    // HP is scaled by the builder's factor and clamped to 1..999 so it fits the
                    // packed value: MaxHp 100 at factor 1.5 gives 150.
                    int max = Mathf.Clamp(Mathf.RoundToInt(Plugin.MaxHp * RoleHooks.BarricadeHpFactor(builder)), 1, 999);
                    // The packed value for spot 4 with 150 HP is 4150; OnHp splits it back apart.
                    ActionRequests.Broadcast(HpAction, builder, entry.Key * PortalKey + max, default(Vector3));
                    if (item != null && item.Object != null)
                    {
                        item.DestroyItem();
                    }
                    Achievements.ReportTo(builder, "inc", "barricades_placed", 1L);
                    Achievements.ReportTo(builder, "inc", "game.barricades_placed", 1L);
                    Log.Info($"[Barricade] {builder.PlayerData.Username} barricade l'emplacement #{entry.Key + 1}.");
                }
            }
        }

        internal static void ServerHit(PlayerController player, int index)
        {
            // Only living, untrapped players may hit a standing barricade, and only during play.
            if (player == null || player.IsDead || player.IsTrapped || !IsUp(index)
                || GameManager.State.Current != GameState.EGameState.Play)
            {
                return;
            }
            if (player.Role == PlayerController.PlayerRole.Wolf && player.IsStarving())
            {
                return;
            }
            Vector3 gateCenter = Spots.All[index].Center;
            // The distance is measured from one unit above the feet. Wider spots allow more: a
            // spot 2 units wide allows 3.8.
            if (Vector3.Distance(player.transform.position + Vector3.up, gateCenter) > HitReach + Spots.All[index].width / 2f)
            {
                return;
            }
            // A refused hit returns before LastKick is written, so it does not restart the
            // cooldown.
            if (LastKick.TryGetValue(player.Ref, out float last) && Time.time - last < KickCooldown)
            {
                return;
            }
            LastKick[player.Ref] = Time.time;
            // The silent path skips the animation, sounds and hunger.
            if (RoleHooks.IsSilentSaboteur(player))
            {
                // Affaiblie en silence, jamais à zéro.
                int after = Mathf.Max(1, Hp[index] - RoleHooks.SaboteurDamage);
                ActionRequests.Broadcast(HpAction, player, index * PortalKey + after, default(Vector3));
                Log.Info($"[Barricade] Sabotage silencieux de l'emplacement #{index + 1}.");
                return;
            }
            player.Rpc_KickAnimation();
            Vector3 center = Spots.All[index].Center;
            // Random.Range with int bounds excludes the upper one, so one of three hit sounds, 1
            // to 3, plays.
            GameManager.Rpc_BroadcastFollowSound(player.Runner, "DOOR_HIT_" + UnityEngine.Random.Range(1, 4), center, 50f, 1f);
            player.Starve(player.IsWolf ? Plugin.WolfHunger : Plugin.HumanHunger);
            // HP stops at zero. Reaching zero plays the break sound and credits the hitter.
            int newHp = Mathf.Max(0, Hp[index] - (player.IsWolf ? Plugin.WolfDamage : Plugin.HumanDamage));
            if (newHp == 0)
            {
                GameManager.Rpc_BroadcastFollowSound(player.Runner, "LOCK_BREAK", center, 50f, 1f);
                Achievements.ReportTo(player, "inc", "barricades_broken", 1L);
            }
            ActionRequests.Broadcast(HpAction, player, index * PortalKey + newHp, default(Vector3));
        }

        internal static void OnBuild(PlayerController player, int index, float duration)
        {
            // && binds tighter than ||, so negatives and keys between the spot count and PortalKey
            // are rejected, while portal keys pass unchecked.
            if (player == null || index < 0 || index >= Spots.All.Count && index < PortalKey)
            {
                return;
            }
            // Overwrites any build already on this key. A non-positive duration falls back to
            // BuildSeconds. The held item is kept so its quantity can be restored if the build is
            // aborted.
            Building[index] = new Build
            {
                Player = player.Ref,
                Start = Time.time,
                Duration = duration > 0f ? duration : Plugin.BuildSeconds,
                Item = player.Item,
            };
            Instance?.Refresh(index);
        }

        internal static void OnStop(int index)
        {
            // Remove ignores a missing key. The refresh then shows the spot's HP state or hides
            // it.
            Building.Remove(index);
            Instance?.Refresh(index);
        }

        internal static void OnHp(int value)
        {
            // Splits the packed value, so 4150 gives spot 4 and 150 HP. A portal key would give an
            // index past the spot list and is rejected.
            int index = value / PortalKey, hp = value % PortalKey;
            if (index < 0 || index >= Spots.All.Count)
            {
                return;
            }
            // Any HP update ends a build on that spot.
            Building.Remove(index);
            // The maximum is recorded only when the spot was down or unknown. Later damage
            // therefore keeps the original maximum that the plank count uses.
            if (!Hp.TryGetValue(index, out int before) || before <= 0)
            {
                MaxHp[index] = Mathf.Max(1, hp);
            }
            Hp[index] = hp;
            Instance?.Refresh(index);
        }
        /// <summary>
        /// Resets all barricade state and destroys the spawned visuals; the hint gizmo and the
        /// cached layer are kept.
        /// </summary>
        internal static void Clear()
        {
            Hp.Clear();
            MaxHp.Clear();
            Building.Clear();
            LastKick.Clear();
            foreach (GameObject visual in Visuals.Values)
            {
                if (visual != null)
                {
                    Destroy(visual);
                }
            }
            Visuals.Clear();
        }

        private void Update()
        {
            // Only the server advances builds. Every peer refreshes visuals, watches its own key
            // and draws the hint and progress.
            NetworkRunner runner = GameManager.Instance != null ? GameManager.Instance.Runner : null;
            if (runner != null && runner.IsServer)
            {
                ServerTick();
            }
            // Spots under construction refresh every frame so their planks appear over time; other
            // spots refresh only through OnBuild, OnStop or OnHp.
            foreach (int index in Building.Keys.ToList())
            {
                Refresh(index);
            }
            LocalHold();
            ShowHint();
            ShowProgress();
        }

        /// <summary>Lâcher la touche avant la fin, c'est renoncer — les planches restent.</summary>
        private static void LocalHold()
        {
            PlayerController player = PlayerController.Local;
            if (player == null)
            {
                return;
            }
            foreach (Build build in Building.Values.ToList())
            {
                // CancelSent limits the request to once per build, because the entry stays in
                // Building until a stop or HP update removes it.
                if (build.Player != player.Ref || build.CancelSent || HoldingItemKey())
                {
                    continue;
                }
                build.CancelSent = true;
                ActionRequests.Request(CancelAction, player, 0, default(Vector3));
            }
        }
        private static bool HoldingItemKey()
        {
            try
            {
                return Managers.InputManager.Instance.GetInputAction(Managers.InputActionName.ItemAction).IsPressed();
            }
            catch (Exception)
            {
                return true;  // prudence : on ne coupe pas le travail sur une erreur
            }
        }
        private void ShowHint()
        {
            // La portée se montre avant de poser, si des planches sont en main.
            PlayerController player = PlayerController.Local;
            // The hint needs planks in hand, a valid network object, no build in progress and a
            // free spot in reach.
            bool planks = player != null && player.Object != null && player.Object.IsValid
                && player.Item is PlanksItem && !IsBuilding(player) && FreeSpotNear(player) >= 0;
            if (!planks)
            {
                _hintGizmo?.Hide();
                return;
            }
            // Created on first need and reused afterwards.
            _hintGizmo = _hintGizmo ?? new Gizmo("BarricadeHint", new Color(1f, 0.85f, 0.4f, 0.35f));
            _hintGizmo.Show(Spots.All[FreeSpotNear(player)]);
        }

        private void Refresh(int index)
        {
            // Portal repairs have no plank visual.
            if (index >= PortalKey)
            {
                return;
            }
            int planks = 0;
            if (Building.TryGetValue(index, out Build build))
            {
                // During a build the count grows with time just like the strokes: 1, then 2, then
                // 3 planks.
                planks = Mathf.Clamp(Mathf.FloorToInt((Time.time - build.Start) / (build.Duration / Planks)) + 1, 0, Planks);
            }
            else if (Hp.TryGetValue(index, out int hp) && hp > 0)
            {
                int maxHp = MaxHp.TryGetValue(index, out int recorded) ? recorded : Plugin.MaxHp;
                // Otherwise the planks follow the remaining HP, at least 1 while standing: 40 of
                // 100 HP gives ceil(1.2) = 2. Without a recorded maximum, Plugin.MaxHp is used.
                planks = Mathf.Clamp(Mathf.CeilToInt(hp * Planks / (float)maxHp), 1, Planks);
            }
            // The barricade only blocks once finished and standing; while under construction it
            // has no collision.
            bool solid = !Building.ContainsKey(index) && IsUp(index);
            if (!Visuals.TryGetValue(index, out GameObject visual) || visual == null)
            {
                // No object is created for a spot with nothing to show.
                if (planks == 0)
                {
                    return;
                }
                Visuals[index] = visual = BuildVisual(index);
            }
            for (int i = 0; i < Planks; i++)
            {
                // Relies on the three plank parts being the root's first children, in the order
                // BuildVisual adds them.
                visual.transform.GetChild(i).gameObject.SetActive(i < planks);
            }
            visual.GetComponent<BoxCollider>().enabled = solid;
            visual.SetActive(planks > 0);
        }

        /// <summary>
        /// Three tilted planks sit at 68, 45 and 22 percent of the height, 0.15 wider than the
        /// spot. One box collider spans the opening, and a BarricadeTag carries the index.
        /// </summary>
        private GameObject BuildVisual(int index)
        {
            Spot spot = Spots.All[index];
            var root = new GameObject($"Barricade_{index + 1}");
            root.transform.SetPositionAndRotation(spot.position, spot.Rotation);
            var wood = new Color(0.45f, 0.3f, 0.17f);
            var darker = new Color(0.36f, 0.24f, 0.13f);
            float wide = spot.width + 0.15f, tall = spot.height;
            ItemVisuals.AddPart(root.transform, new ItemVisuals.Part(PrimitiveType.Cube,
                new Vector3(0f, tall * 0.68f, 0f), new Vector3(wide, 0.2f, 0.04f), wood, new Vector3(0f, 0f, 7f)));
            ItemVisuals.AddPart(root.transform, new ItemVisuals.Part(PrimitiveType.Cube,
                new Vector3(0f, tall * 0.45f, 0f), new Vector3(wide, 0.2f, 0.04f), darker, new Vector3(0f, 0f, -9f)));
            ItemVisuals.AddPart(root.transform, new ItemVisuals.Part(PrimitiveType.Cube,
                new Vector3(0f, tall * 0.22f, 0f), new Vector3(wide, 0.2f, 0.04f), wood, new Vector3(0f, 0f, 4f)));
            // La collision tient en une boîte simple.
            var collider = root.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, tall / 2f, 0f);
            collider.size = new Vector3(spot.width, tall, 0.25f);
            root.AddComponent<BarricadeTag>().Index = index;
            // Le bon calque, pris sur la porte de référence de la map.
            int layer = DoorLayer();
            if (layer >= 0)
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = layer;
                }
            }
            return root;
        }

        private int _layer = -1;
        private int DoorLayer()
        {
            // A failed lookup leaves -1, so the search runs again on the next call.
            if (_layer < 0)
            {
                Door reference = FindObjectOfType<Door>();
                Collider col = reference != null ? reference.GetComponentInChildren<Collider>() : null;
                _layer = col != null ? col.gameObject.layer : -1;
            }
            return _layer;
        }

        private static string PlanksBuildText(int index)
        {
            return index < PortalKey ? Translations.Text("Barricade en cours… (maintiens la touche)", "Barricading… (hold the key)")
                : Translations.Text("Réparation du portail… (maintiens la touche)", "Repairing the portal… (hold the key)");
        }

        private static void ShowProgress()
        {
            PlayerController player = PlayerController.Local;
            if (player == null)
            {
                return;
            }
            foreach (Build build in Building.Values)
            {
                if (build.Player != player.Ref)
                {
                    continue;
                }
                // Progress runs from 0 to 1 over the build duration.
                float progress = Mathf.Clamp01((Time.time - build.Start) / build.Duration);
                // The key is found by reference, since Build has no own equality. It selects the
                // repair or barricade wording.
                int spot = Building.FirstOrDefault(b => b.Value == build).Key;
                AbilityHud.Show("B", spot >= PortalKey ? Translations.Text("Réparation", "Repair") : Translations.Text("Barricade", "Barricade"), PlanksBuildText(spot),
                    new Color(0.85f, 0.65f, 0.3f), progress, null, AbilityHud.Placement.BelowAction);
            }
        }

        private static readonly Dictionary<int, int> Hp = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> MaxHp = new Dictionary<int, int>();
        private static readonly Dictionary<int, Build> Building = new Dictionary<int, Build>();
        private static readonly Dictionary<int, GameObject> Visuals = new Dictionary<int, GameObject>();
        private static readonly Dictionary<PlayerRef, float> LastKick = new Dictionary<PlayerRef, float>();

        private sealed class Build
        {
            public PlayerRef Player;
            public float Start;
            public float Duration;
            public int Strokes;
            public bool CancelSent;
            public Item Item;
        }
    }
}
