/*
 * Lets a player holding the cursed candle curse a nearby lantern so that its lights glow violet on
 * every peer until the lantern is switched off. Each frame, Update raycasts from the local camera
 * to find an uncursed lantern within reach, shows a prompt in OnGUI, and, on peers without state
 * authority, relays that aim to the authority through ActionRequests. The authority's UseItem hook
 * validates the request in ServerCurse and broadcasts the lantern position. Every peer resolves
 * that position with Find and records the lantern's lights in OnCursed. LateUpdate then recolours
 * those lights every frame, and the Switch hook restores their colours when the lantern is turned
 * off. Instance state is reached through the static _instance set by Install, and relayed aims
 * live in static dictionaries keyed by player index.
 */
using System.Collections.Generic;
using System.Linq;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.CursedCandleItem
{
    /// <summary>
    /// Cursed lanterns: held candle + USE near one curses it. The lantern is lit
    /// if needed and turns violet for everyone (authority relays it). Switching
    /// it off clears the curse.
    /// </summary>
    internal sealed class CursedLanterns : MonoBehaviour
    {
        /// <summary>
        /// AimRequest travels from a client to the authority; CursedAction is broadcast by the
        /// authority to all peers.
        /// </summary>
        private const string AimRequest = "candle.aim";
        private const string CursedAction = "candle.cursed";
        private static readonly Color Violet = new Color(0.62f, 0.25f, 1f);
        /// <summary>
        /// Set by Install; static helpers and handlers return null or do nothing while it is unset.
        /// </summary>
        private static CursedLanterns _instance;
        private readonly List<Cursed> _cursed = new List<Cursed>();
        /// <summary>
        /// Authority-side tables keyed by PlayerController.Index: the last relayed lantern
        /// position, the time it arrived, and the earliest time that player may curse again.
        /// </summary>
        private static readonly Dictionary<int, Vector3> AimAt = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, float> AimTime = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextCurse = new Dictionary<int, float>();
        /// <summary>
        /// _aimed is recomputed every Update for the local player; _sentAim and _nextAim track what
        /// was last relayed and when to resend it.
        /// </summary>
        private Lantern _aimed;
        private Lantern _sentAim;
        private float _nextAim;
        private GUIStyle _style;
        /// <summary>
        /// Rays reach Reach + 1.5 = 4.5. A lantern must be within Reach + 1 = 4 of the player
        /// locally, but within 4.5 on the authority.
        /// </summary>
        private const float Reach = 3f;
        private const float LightRadius = 3f;
        /// <summary>
        /// A relayed aim older than 0.6 s is ignored; clients resend every 0.15 s while aiming, so
        /// a steady aim is refreshed about four times inside that window.
        /// </summary>
        private const float AimFresh = 0.6f;

        public static void Install(GameObject host)
        {
            // Install expects a single call; the added component becomes the shared _instance.
            _instance = host.AddComponent<CursedLanterns>();

            // The authority keeps each player's relayed aim.
            ActionRequests.Register(AimRequest, (player, mode, at) =>
            {
                if (player == null) return;
                // A nonzero mode means the player aims at `at`. Mode 0 removes only the timestamp,
                // which is enough for Aimed to return null, while the stale position stays unused.
                if (mode != 0) { AimAt[player.Index] = at; AimTime[player.Index] = Time.time; }
                else AimTime.Remove(player.Index);
            });

            ActionRequests.Register(CursedAction, (player, mode, at) =>
            {
                // Runs on every peer, the authority included; mode is ignored and the position is
                // mapped back to a local lantern.
                _instance?.OnCursed(Find(at));
            });

            // USE while aiming a lantern with the candle: curse it instead of using the item.
            On.PlayerController.UseItem += (orig, self) =>
            {
                // The redirect applies only when the candle is held, the mod is enabled and a
                // lantern is aimed; otherwise the original UseItem runs, so the candle places
                // itself only when no lantern is targeted.
                var aim = self != null && self.Item is CursedCandleItem && Plugin.Enabled ? Aimed(self) : null;
                if (aim == null) { orig(self); return; }
                var net = self.Object;
                // When a lantern is aimed, orig is never called, so the item is not used; the
                // curse itself is started only where the player object has state authority.
                if (net != null && net.HasStateAuthority) ServerCurse(self, aim);
            };

            // Switching a lantern off clears the curse.
            On.Lantern.Switch += (orig, self, on) =>
            {
                // The original switch runs first; turning a lantern off then lifts its curse and
                // restores its light colours.
                orig(self, on);
                if (!on) _instance?.Lift(self);
            };
        }

        /// <summary>The lantern this player is aiming at (own or relayed), else null.</summary>
        private static Lantern Aimed(PlayerController p)
        {
            if (_instance == null) return null;
            // The local player's aim comes straight from this frame's raycast. Other players' aims
            // come from relayed data and are checked again. For example, an aim relayed at t=10.0
            // and read at t=10.7 is 0.7 s old, which is at least 0.6, so it returns null.
            var local = p == PlayerController.Local;
            if (local) return _instance._aimed;
            float at;
            if (!AimTime.TryGetValue(p.Index, out at) || Time.time - at >= AimFresh) return null;
            Vector3 point;
            if (!AimAt.TryGetValue(p.Index, out point)) return null;
            var lantern = Find(point);
            if (lantern == null || Vector3.Distance(lantern.transform.position, p.transform.position) > Reach + 1.5f)
                return null;
            return _instance.IsCursed(lantern) ? null : lantern;
        }

        /// <summary>Nearest cursed lantern to a point, for the ghost trail.</summary>
        public static Vector3? Nearest(Vector3 point, float radius)
        {
            // Because bestDistance starts at radius, only active cursed lanterns within radius
            // (inclusive) count. With radius 5 and lanterns at 3 and 4, the one at 3 is returned.
            if (_instance == null) return null;
            Vector3? best = null;
            var bestDistance = radius;
            foreach (var cursed in _instance._cursed)
            {
                if (cursed.Lantern == null || !cursed.Lantern.active) continue;
                var distance = Vector3.Distance(cursed.Lantern.transform.position, point);
                if (distance > bestDistance) continue;
                bestDistance = distance;
                best = cursed.Lantern.transform.position;
            }
            return best;
        }

        public static void Clear()
        {
            if (_instance == null) return;
            // Iterates a copy. Restore only resets colours, and the list is emptied afterwards.
            foreach (var cursed in _instance._cursed.ToArray()) _instance.Restore(cursed);
            _instance._cursed.Clear();
        }

        private void Update()
        {
            // Cleared first so that any failed condition below also hides the prompt and stops the
            // relay.
            _aimed = null;
            var local = PlayerController.Local;
            if (local != null && local.Object != null && local.Object.IsValid && !local.IsDead
                && Plugin.Enabled && GameManager.LocalGameState == GameState.EGameState.Play
                && local.Item is CursedCandleItem)
            {
                var cam = local.LocalCameraHandler != null ? local.LocalCameraHandler.LocalCamera : null;
                if (cam != null)
                {
                    // RaycastAll gives no particular order, so hits are sorted by distance; all
                    // layers and trigger colliders are included.
                    foreach (var hit in Physics.RaycastAll(cam.transform.position, cam.transform.forward, Reach + 1.5f, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
                    {
                        // Skips the player's own colliders so they do not block the ray.
                        if (hit.collider.GetComponentInParent<PlayerController>() == local) continue;
                        var lantern = hit.collider.GetComponentInParent<Lantern>();
                        // Only the first non-self hit decides. A non-lantern, an already cursed
                        // lantern, or a lantern more than 4 from the player ends the search with
                        // no aim.
                        if (lantern == null || IsCursed(lantern) || Vector3.Distance(lantern.transform.position, local.transform.position) > Reach + 1f) break;
                        _aimed = lantern;
                        break;
                    }
                }
            }

            // The server curses from the relayed aim: no network hit-tests.
            if (local == null || local.Object == null || local.Object.HasStateAuthority) return;
            // A relay is sent when the aim appears or changes, or every 0.15 s while it holds.
            // When the aim is lost, a single mode-0 message goes out, because _sentAim then
            // becomes null.
            if (_aimed != null ? (_aimed != _sentAim || Time.time >= _nextAim) : _sentAim != null)
            {
                _nextAim = Time.time + 0.15f;
                ActionRequests.Request(AimRequest, local, _aimed != null ? 1 : 0,
                    _aimed != null ? _aimed.transform.position : Vector3.zero);
            }
            _sentAim = _aimed;
        }

        private void OnGUI()
        {
            if (_aimed == null) return;
            // Built lazily inside OnGUI, where GUI.skin is available. The font scales with screen
            // height; 1080 / 45 gives 24.
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.RoundToInt(Screen.height / 45f),
                    fontStyle = FontStyle.Bold,
                    richText = true,
                };
            var key = ItemKey();
            var rect = new Rect(0f, Screen.height * 0.58f, Screen.width, Screen.height * 0.05f);
            var text = "[" + key + "] Maudire la lanterne";
            // The label is drawn twice: first a dark copy offset by 2 px as a shadow, then the
            // violet text. GUI.color is reset afterwards so later GUI calls are not tinted.
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, _style);
            GUI.color = new Color(0.8f, 0.55f, 1f);
            GUI.Label(rect, text, _style);
            GUI.color = Color.white;
        }

        private static string ItemKey()
        {
            try
            {
                // Binding index 1 is used on a gamepad and 0 otherwise; any exception falls back
                // to a fixed label.
                return UnityEngine.InputSystem.InputActionRebindingExtensions.GetBindingDisplayString(
                    Managers.InputManager.Instance.GetInputAction(Managers.InputActionName.ItemAction),
                    Managers.InputManager.Instance.IsGamepad() ? 1 : 0, out _, out string path);
            }
            catch { return "Objet"; }
        }

        /// <summary>Server: check the request, then curse the lantern for everyone.</summary>
        private static void ServerCurse(PlayerController player, Lantern lantern)
        {
            // The authority re-checks everything itself: a living holder of the candle, a lantern
            // that is not yet cursed, a 0.5 s per-player cooldown, and a distance of at most 4.5.
            if (player == null || player.IsDead || lantern == null || !(player.Item is CursedCandleItem)) return;
            if (_instance == null || _instance.IsCursed(lantern)) return;
            float at;
            if (NextCurse.TryGetValue(player.Index, out at) && Time.time < at) return;
            if (Vector3.Distance(player.transform.position, lantern.transform.position) > Reach + 1.5f) return;
            NextCurse[player.Index] = Time.time + 0.5f;
            // An unlit lantern is switched on for everyone before the curse is broadcast.
            if (!lantern.active) ActionRequests.Broadcast("lantern.set", player, 1, lantern.transform.position);
            ActionRequests.Broadcast(CursedAction, player, 0, lantern.transform.position);
            // Each successful curse adds 1 to the player's lanterns_cursed counter.
            Achievements.ReportTo(player, "inc", "lanterns_cursed", 1L);
            Log.Info("[CursedCandle] " + player.PlayerData.Username + " maudit une lanterne.");
        }

        private void OnCursed(Lantern lantern)
        {
            // Duplicate broadcasts are ignored, so a lantern has at most one entry.
            if (lantern == null || IsCursed(lantern)) return;
            if (!lantern.active)
            {
                lantern.Switch(true);
                lantern.active = true;
            }
            var cursed = new Cursed { Lantern = lantern };
            // Includes lights on inactive objects, skips directional lights, and keeps lights that
            // are children of the lantern or within 3 units of it. Each light's original colour is
            // saved for Restore, along with a target intensity: CustomLight.maxIntensity when
            // positive, otherwise the current intensity but at least 1.5.
            foreach (var light in UnityEngine.Object.FindObjectsOfType<UnityEngine.Light>(true))
            {
                // Lights may still be off here: capture them by place, not by state.
                if (light == null || light.type == UnityEngine.LightType.Directional) continue;
                if (!light.transform.IsChildOf(lantern.transform)
                    && Vector3.Distance(light.transform.position, lantern.transform.position) > LightRadius) continue;
                cursed.Colors[light] = light.color;
                var tuned = light.GetComponent<CustomLight>();
                cursed.Intensity[light] = tuned != null && tuned.maxIntensity > 0f
                    ? tuned.maxIntensity : Mathf.Max(light.intensity, 1.5f);
            }
            _cursed.Add(cursed);
            AudioManager.PlayPosition("CANDLE_LIGHT", lantern.transform.position, AudioManager.MixerTarget.SFX, 18f, 0.9f);
        }

        private void LateUpdate()
        {
            // Iterates backwards so RemoveAt does not skip entries; destroyed lanterns are dropped
            // here.
            for (var i = _cursed.Count - 1; i >= 0; i--)
            {
                var cursed = _cursed[i];
                if (cursed.Lantern == null) { _cursed.RemoveAt(i); continue; }
                // Reapplied every frame, as the game may reset lantern lights.
                var breath = 0.9f + 0.1f * Mathf.PerlinNoise(Time.time * 5f, cursed.Lantern.transform.position.x);
                foreach (var light in cursed.Colors.Keys)
                {
                    if (light == null) continue;
                    light.color = Violet * breath;
                    light.enabled = true;
                    // Intensity is only ever raised toward target × breath, never lowered.
                    light.intensity = Mathf.Max(light.intensity, cursed.Intensity[light] * breath);
                }
                var rend = cursed.Lantern.GetComponent<MeshRenderer>();
                if (rend != null && rend.materials.Length > 0)
                {
                    // Only the last material of the lantern's own MeshRenderer is tinted, and each
                    // property is set only if the shader has it.
                    var mat = rend.materials[rend.materials.Length - 1];
                    if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Violet * 2.5f * breath);
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.Lerp(Color.white, Violet, AimFresh));
                }
            }
        }

        private void Lift(Lantern lantern)
        {
            // Lanterns that were never cursed are ignored.
            var cursed = _cursed.FirstOrDefault(x => x.Lantern == lantern);
            if (cursed == null) return;
            Restore(cursed);
            _cursed.Remove(cursed);
        }

        private void Restore(Cursed c)
        {
            foreach (var pair in c.Colors)
                if (pair.Key != null) pair.Key.color = pair.Value;
        }

        private bool IsCursed(Lantern lantern) => _cursed.Any(c => c.Lantern == lantern);

        private static Lantern Find(Vector3 at)
        {
            Lantern best = null;
            // Only a lantern strictly closer than 1 unit to the given point matches, so the
            // sender's position and the local lantern must agree within that distance; otherwise
            // null is returned. Every call scans all lanterns in the scene.
            var bestDistance = 1f;
            foreach (var lantern in UnityEngine.Object.FindObjectsOfType<Lantern>())
            {
                var distance = Vector3.Distance(lantern.transform.position, at);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = lantern;
            }
            return best;
        }

        /// <summary>
        /// Pairs a lantern with its captured lights; both dictionaries share the same keys.
        /// </summary>
        private sealed class Cursed
        {
            public Lantern Lantern;
            public readonly Dictionary<UnityEngine.Light, Color> Colors = new Dictionary<UnityEngine.Light, Color>();
            public readonly Dictionary<UnityEngine.Light, float> Intensity = new Dictionary<UnityEngine.Light, float>();
        }
    }
}
