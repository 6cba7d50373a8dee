/*
 * Lets permitted players shrink into scenery objects (wells by default), with the server deciding
 * every enter and exit. HideSpot marks a hideable object and reports its visual center. Plugin
 * binds config and installs game rules in Awake. A local interaction flows from TryToggle as a
 * toggle request to ServerToggle on the server, which broadcasts a confirm that Confirm turns into
 * Enter or Exit. Both ends identify the spot by its position and take the nearest HideSpot. The
 * static Hidden map, keyed by player index, is the state every rule reads, and only the host moves
 * players.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LycansMod.HideInObject
{
    internal sealed class HideSpot : MonoBehaviour
    {
        /// <summary>
        /// Center of the merged bounds of every renderer on this object and its children, so a mesh
        /// offset from the pivot still gives the visual middle. With no renderers it falls back to
        /// the transform position. Example: bounds spanning x 0–2 and x 1–4 merge to x 0–4, giving
        /// center x 2.
        /// </summary>
        public Vector3 Center
        {
            get
            {
                var renderers = GetComponentsInChildren<Renderer>();
                if (renderers.Length == 0)
                {
                    return transform.position;
                }
                var bounds = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++)
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
                return bounds.center;
            }
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.hide-in-object";
        public const string Name = "Lycans Hide In Object";
        public const string Version = "1.0.3";
        public const string Status = "stable";

        /// <summary>
        /// Priorities handed to the shared rule chains in Awake, one per registered hook.
        /// </summary>
        private const int TargetPriority = 10;
        private const int InteractPriority = 60;
        private const int CanMovePriority = 10;
        private const int MovementPriority = 900;
        private const int PregamePriority = 10;
        private const int ScalePriority = 10;

        /// <summary>
        /// Request names: the toggle is requested for the interacting player, and the confirm is
        /// broadcast by the server.
        /// </summary>
        private const string ToggleAction = "hide.toggle";
        private const string ConfirmAction = "hide.confirm";
        /// <summary>
        /// Confirm modes: ServerToggle broadcasts ModeExit or ModeEnter, and OnMovement broadcasts
        /// ModeForceUnhide.
        /// </summary>
        private const int ModeExit = 0;
        private const int ModeEnter = 1;
        private const int ModeForceUnhide = 2;

        /// <summary>
        /// Distance from HidePosition within which a teleport counts as Enter's own move rather
        /// than an outside displacement.
        /// </summary>
        private const float SelfTeleportEpsilon = 0.5f;
        /// <summary>
        /// Minimum seconds between two accepted toggles by the same player. This is separate from
        /// the longer re-enter delay.
        /// </summary>
        private const float ToggleCooldown = 0.35f;

        /// <summary>
        /// Per player index: hide state, time of the last accepted toggle and time of the last
        /// exit. Presence in Hidden is what IsHidden tests.
        /// </summary>
        private static readonly Dictionary<int, HiddenState> Hidden = new Dictionary<int, HiddenState>();
        private static readonly Dictionary<int, float> LastToggle = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> LastExit = new Dictionary<int, float>();

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _names;
        private static ConfigEntry<string> _roles;
        private static ConfigEntry<string> _nativeRoles;
        private static ConfigEntry<bool> _allowWolfForm;
        private static ConfigEntry<bool> _aliveOnly;
        private static ConfigEntry<float> _maxDistance;
        private static ConfigEntry<float> _insideYOffset;
        private static ConfigEntry<float> _exitDistance;
        private static ConfigEntry<float> _hiddenScale;
        private static ConfigEntry<float> _reenterCooldown;

        private void Awake()
        {
            Log.Use(Logger);
            // If the guard refuses, Awake returns before binding config or installing any hook, so
            // none of the static rules ever run.
            if (!DevMode.Guard(this, Name, Status))
            {
                return;
            }

            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut, comme dans l'ancien modpack.");
            _names = Config.Bind("Cachette", "NomsObjets", "Well", "Objets du décor où se cacher : morceaux de nom, séparés par des virgules.");
            _roles = Config.Bind("Cachette", "RolesAutorises", "LittleGirl", "Rôles étendus autorisés (Alpha, Rat, LittleGirl...), séparés par des virgules ; vide = tous.");
            _nativeRoles = Config.Bind("Cachette", "RolesDuJeuAutorises", "", "Rôles du jeu autorisés en plus (Villager, Wolf, Hunter, Alchemist).");
            _allowWolfForm = Config.Bind("Cachette", "AutoriseSousFormeLoup", true, "");
            _aliveOnly = Config.Bind("Cachette", "VivantsSeulement", true, "");
            _maxDistance = Config.Bind("Cachette", "DistanceMax", 1.8f, "Distance max à l'objet pour s'y cacher.");
            _insideYOffset = Config.Bind("Cachette", "DecalageHauteur", 0.05f, "");
            _exitDistance = Config.Bind("Cachette", "DistanceSortie", 0.9f, "Distance devant l'objet à la sortie.");
            _hiddenScale = Config.Bind("Cachette", "Taille", 0.2f, "Taille du joueur caché (1 = normale).");
            _reenterCooldown = Config.Bind("Cachette", "DelaiAvantDeRentrer", 5f, "Secondes avant de pouvoir se recacher.");
            Translations.Add("UI_CALRINEX_HIDE", "Se cacher", "Hide", "Verstecken", "Esconderse", "Saklan", "Nasconditi");
            Translations.Add("UI_CALRINEX_EXIT_HIDE", "Sortir", "Get out", "Herauskommen", "Salir", "Çık", "Esci");

            ModRegistry.Register(Guid, "hide:object");
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, value => _enabled.Value = value)
                .Chapter("world", "Se cacher dans les puits (réservé à la Petite Fille par défaut).")
                .Wiki(
                    "<b>Monde</b>\nVise un <b>puits</b> et choisis « Se cacher » : tu rétrécis et tu disparais dedans, immobile. "
                        + "« Sortir » te fait ressortir devant le puits.\n"
                        + "• Par défaut, réservé à la <b>Petite Fille</b> (rôles autorisés réglables).\n"
                        + "• Un délai empêche de ressortir et rentrer en boucle.")
                .AddFloat("Distance max (m)", () => _maxDistance.Value, v => _maxDistance.Value = v, minimum: 0.5f, maximum: 5f)
                .AddFloat("Délai avant de rentrer (s)", () => _reenterCooldown.Value, v => _reenterCooldown.Value = v, minimum: 0f, maximum: 60f);
            ModConfigPanel.EnsureInstalled();

            // After the original Spawned handler runs, the scenes are scanned again, so spots
            // exist before anyone tries to hide.
            On.GameManager.Spawned += (orig, self) => { orig(self); DiscoverSpots(); };
            ObjectTargetRules.Offer(TargetPriority, Name, OfferHide);
            InteractRules.Before(InteractPriority, Name, TryToggle);
            // While hidden, the CanMove rule denies movement and the scale rule multiplies size by
            // Taille (0.2 by default). Otherwise the rules give no opinion and a factor of 1.
            CanMoveRules.Decide(CanMovePriority, Name, player => IsHidden(player) ? CanMoveDecision.Deny : CanMoveDecision.NoOpinion);
            PlayerScaleRules.Factor(ScalePriority, Name, player => IsHidden(player) ? _hiddenScale.Value : 1f, true);
            MovementRules.After(MovementPriority, Name, OnMovement);
            // Entering pregame empties the hidden map, so nobody starts the next game still
            // hidden.
            GameStateRules.AfterEnter(GameState.EGameState.Pregame, PregamePriority, Name, _ => ClearAll());
            HideHooks.Publish(IsHidden);

            ActionRequests.Register(ToggleAction, (player, mode, position) => ServerToggle(player, mode, position));
            ActionRequests.Register(ConfirmAction, (player, mode, position) => Confirm(player, mode, position));
            // A hidden player who is killed is dropped from the map without being teleported out.
            On.PlayerController.Rpc_Kill += (orig, self, killer) => { orig(self, killer); if (IsHidden(self)) { Exit(self, false); } };
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        private static bool IsHidden(PlayerController player)
        {
            return player != null && Hidden.ContainsKey(player.Index);
        }

        /// <summary>
        /// Scans every loaded scene, inactive objects included, and attaches HideSpot to each
        /// object whose name matches. Objects that already carry one are skipped, so repeated
        /// spawns don't stack components.
        /// </summary>
        private static void DiscoverSpots()
        {
            int found = 0;
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                var scene = SceneManager.GetSceneAt(s);
                if (!scene.isLoaded) continue;
                foreach (var root in scene.GetRootGameObjects())
                    foreach (var t in root.GetComponentsInChildren<Transform>(true))
                        if (Matches(t.gameObject.name) && t.GetComponent<HideSpot>() == null)
                        {
                            t.gameObject.AddComponent<HideSpot>();
                            found++;
                        }
            }
            Log.Info("[HideInObject] " + found + " cachette(s) repérée(s).");
        }

        private static bool Matches(string name)
        {
            // Case-insensitive substring match against each comma-separated entry, with blank
            // entries ignored. With "Well", names such as "well_01" or "OldWellTop" match. If the
            // list holds only blanks, nothing matches.
            return !string.IsNullOrEmpty(name) && _names.Value.Split(',').Select(p => p.Trim()).Any(p => p.Length > 0 && name.IndexOf(p, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Walks up from the target through its parents, stopping at any object with a
        /// PlayerController so players are never treated as spots. It returns the first existing
        /// HideSpot, or attaches one to the first object whose name matches.
        /// </summary>
        private static HideSpot Resolve(GameObject target)
        {
            var t = target != null ? target.transform : null;
            while (t != null && t.GetComponent<PlayerController>() == null)
            {
                var spot = t.GetComponent<HideSpot>();
                if (spot != null) return spot;
                if (Matches(t.gameObject.name)) return t.gameObject.AddComponent<HideSpot>();
                t = t.parent;
            }
            return null;
        }

        private static HideSpot Nearest(Vector3 position)
        {
            // Nearest by transform position, not by Center; returns null when no HideSpot exists.
            // Peers use this to turn a sent position back into a spot.
            return UnityEngine.Object.FindObjectsOfType<HideSpot>().OrderBy(s => Vector3.Distance(s.transform.position, position)).FirstOrDefault();
        }

        private static bool CanAccess(PlayerController player)
        {
            // Dead players (when VivantsSeulement is set) and wolf-form players (when wolf form is
            // disallowed) are refused before any role check.
            if (player == null || (_aliveOnly.Value && player.IsDead) || (!_allowWolfForm.Value && player.IsWolf))
            {
                return false;
            }

            var extendedRoles = Split(_roles.Value);
            var nativeRoles = Split(_nativeRoles.Value);
            // Both role lists empty means every player passes.
            if (extendedRoles.Length == 0 && nativeRoles.Length == 0)
            {
                return true;
            }

            // A player passes by matching either list, case-insensitively. With the defaults
            // ("LittleGirl" and an empty native list), only the LittleGirl extended role passes.
            return extendedRoles.Contains(ExtendedRoles.Get(player).ToString(), System.StringComparer.OrdinalIgnoreCase)
                || nativeRoles.Contains(player.Role.ToString(), System.StringComparer.OrdinalIgnoreCase);
        }

        private static string[] Split(string value)
        {
            return value.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        }

        // ---------------- Interaction ----------------

        private static bool OfferHide(ObjectTargetContext ctx)
        {
            // When disabled, the hide prompt is not offered.
            if (!_enabled.Value)
            {
                return false;
            }
            var spot = Resolve(ctx.Target);
            // Players who are already hidden skip CanAccess, so they can always get out even if
            // their role or state changed.
            if (spot == null || (!IsHidden(ctx.Player) && !CanAccess(ctx.Player)))
            {
                return false;
            }
            // The target is redirected to the spot's object, so later interaction code sees the
            // HideSpot itself and not a child mesh.
            ctx.Target = spot.gameObject;
            GameManager.Instance.gameUI.UpdateInteraction(IsHidden(ctx.Player) ? "UI_CALRINEX_EXIT_HIDE" : "UI_CALRINEX_HIDE", Color.white, Managers.InputActionName.Interact);
            return true;
        }

        private static void TryToggle(InteractContext ctx)
        {
            var player = ctx.Player;
            // Toggling is only accepted during the Play state.
            if (!_enabled.Value || GameManager.State.Current != GameState.EGameState.Play)
            {
                return;
            }

            HideSpot spot;
            if (IsHidden(player))
            {
                // A hidden player leaves through the stored spot. If that spot is null, the
                // nearest spot to the player is used instead.
                spot = Hidden[player.Index].Spot ?? Nearest(player.transform.position);
            }
            else
            {
                spot = Resolve(ctx.Target);
                // Entry needs a resolvable spot, access rights and a distance to the spot's Center
                // no greater than DistanceMax (1.8 m by default).
                if (spot == null || !CanAccess(player) || Vector3.Distance(player.transform.position, spot.Center) > _maxDistance.Value)
                {
                    return;
                }
            }
            if (spot == null)
            {
                return;
            }

            // The interaction is marked handled even when this peer sends nothing.
            ctx.Handled = true;
            if (ActionRequests.ShouldSendFrom(player))
            {
                // The mode sent is always ModeExit. ServerToggle chooses enter or exit from its
                // own hidden map, and the spot travels as its position.
                ActionRequests.Request(ToggleAction, player, ModeExit, spot.transform.position);
            }
        }

        // ---------------- Serveur ----------------

        private static void ServerToggle(PlayerController player, int requestedMode, Vector3 spotPosition)
        {
            // Repeats the client's checks on the server side: enabled, player present and Play
            // state.
            if (!_enabled.Value || player == null || GameManager.State.Current != GameState.EGameState.Play)
            {
                return;
            }
            // The spot is recovered as the HideSpot nearest the sent position. The server performs
            // no distance check between player and spot here.
            HideSpot spot = Nearest(spotPosition);
            if (spot == null)
            {
                return;
            }

            bool hidden = IsHidden(player);
            float now = Time.time;
            if (!hidden && !CanAccess(player))
            {
                return;
            }
            // Example: a toggle accepted at t=3.0 and another request at t=3.2 gives 0.2 < 0.35,
            // so the second is dropped.
            if (LastToggle.TryGetValue(player.Index, out float lastToggle) && now - lastToggle < ToggleCooldown)
            {
                return;
            }
            // Applies only when entering. Example: exit at t=10 and a request at t=13 gives 3 < 5
            // s, so the player can't re-enter yet.
            if (!hidden && LastExit.TryGetValue(player.Index, out float lastExit) && now - lastExit < _reenterCooldown.Value)
            {
                return;
            }
            // The timestamp is set only after every check passes, so rejected requests don't
            // extend the cooldown.
            LastToggle[player.Index] = now;
            ActionRequests.Broadcast(ConfirmAction, player, hidden ? ModeExit : ModeEnter, spot.transform.position);
        }

        private static void Confirm(PlayerController player, int mode, Vector3 spotPosition)
        {
            if (player == null) return;
            // ModeEnter enters at the spot nearest the sent position. Any other mode exits, and
            // only ModeExit teleports the player out.
            if (mode == ModeEnter) Enter(player, Nearest(spotPosition));
            else Exit(player, mode == ModeExit);   // ModeForceUnhide: displaced → popped out
        }

        private static void Enter(PlayerController player, HideSpot spot)
        {
            // A repeated enter for an already hidden player is ignored, so the stored entry
            // position is never overwritten.
            if (IsHidden(player))
            {
                return;
            }

            Vector3 position = player.transform.position;
            if (spot != null)
            {
                Vector3 center = spot.Center;
                // Horizontal position is the spot's center, and height is the player's current
                // height plus DecalageHauteur. Example: center (10, 0, 5), player y 2 and offset
                // 0.05 give (10, 2.05, 5).
                position = new Vector3(center.x, player.transform.position.y + _insideYOffset.Value, center.z);
            }
            var state = new HiddenState
            {
                EntryPosition = player.transform.position,
                EntryRotation = player.transform.rotation,
                HidePosition = position,
                Spot = spot
            };
            Hidden[player.Index] = state;
            // Every peer records the state, but only the host moves the player. Without a spot,
            // the player is hidden in place.
            if (IsHost() && spot != null)
            {
                Teleport(player, position, player.transform.rotation);
            }
            Log.Info("[HideInObject] Joueur " + player.Index + " caché.");
        }

        private static void Exit(PlayerController player, bool teleportOut)
        {
            // Exiting a player who isn't hidden does nothing and leaves LastExit untouched.
            if (!Hidden.TryGetValue(player.Index, out HiddenState state))
            {
                return;
            }
            Hidden.Remove(player.Index);
            // The exit time is stamped on every exit, including kills and forced exits, which
            // starts the re-enter delay.
            LastExit[player.Index] = Time.time;

            if (IsHost() && teleportOut)
            {
                Vector3 outside = state.EntryPosition;
                Quaternion rotation = state.EntryRotation;
                if (state.Spot != null)
                {
                    Vector3 direction = state.Spot.transform.forward;
                    if (direction == Vector3.zero)
                    {
                        direction = player.transform.forward;
                    }
                    // Puts the player in front of the spot along its forward axis, at least 0.2 m
                    // away. Example: center (10, 0, 5), forward (0, 0, 1) and DistanceSortie 0.9
                    // give (10, y, 5.9). The height is then reset to the entry height.
                    outside = state.Spot.Center + direction.normalized * Mathf.Max(0.2f, _exitDistance.Value);
                    outside.y = state.EntryPosition.y;
                    // The player faces away from the spot. Without a spot, the player returns to
                    // the entry position and rotation.
                    rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
                }
                Teleport(player, outside, rotation);
            }
            Log.Info("[HideInObject] Joueur " + player.Index + " sorti.");
        }

        private static void OnMovement(MovementContext ctx)
        {
            var player = ctx.Player;
            // On the host, a teleport of a hidden player forces an exit, except the move Enter
            // made itself, which lands within 0.5 m of HidePosition. If the spot is null, any
            // teleport forces an exit.
            if (!ctx.Teleported || !IsHost() || !Hidden.TryGetValue(player.Index, out HiddenState state) || (state.Spot != null && Vector3.Distance(player.transform.position, state.HidePosition) <= SelfTeleportEpsilon))
            {
                return;
            }
            // The position is unused for ModeForceUnhide, because Confirm exits without
            // teleporting a player who was already moved.
            ActionRequests.Broadcast(ConfirmAction, player, ModeForceUnhide, Vector3.zero);
        }

        private static void ClearAll()
        {
            Hidden.Clear();
        }

        private static bool IsHost()
        {
            // False when there is no GameManager or runner, so before networking starts no peer
            // teleports anyone.
            return GameManager.Instance?.Runner != null && GameManager.Instance.Runner.IsServer;
        }

        /// <summary>
        /// Sets the transform directly and also hands the same pose to the movement handler's
        /// TeleportData when a handler exists.
        /// </summary>
        private static void Teleport(PlayerController player, Vector3 position, Quaternion rotation)
        {
            player.transform.position = position;
            player.transform.rotation = rotation;
            if (player.CharacterMovementHandler != null)
            {
                player.CharacterMovementHandler.TeleportData = new NetworkTeleportData(position, rotation, false);
            }
        }

        /// <summary>
        /// Per-player record. Spot can be null when no HideSpot was found at entry.
        /// </summary>
        private sealed class HiddenState
        {
            public Vector3 EntryPosition;
            public Vector3 HidePosition;
            public Quaternion EntryRotation;
            public HideSpot Spot;
        }
    }
}
