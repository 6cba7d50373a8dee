/*
 * Tracks the local player against height-bounded circular zones and advances achievement counters
 * when zone rules are met. Install attaches the single Zones component and loads zone data into
 * the static All and Achievements lists that every check reads. Update samples the player's
 * position every 0.2 s during play, recording entries, exits and time spent, and evaluates stay,
 * visit_all, visit and route rules. The static kill, death, night and trap hooks test their rules
 * at the moment of the event. Per-game progress lives on the instance and is wiped by NewGame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Fusion;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.AchievementsMod {
    /// <summary>
    /// Zone volume: a circle of Radius around Center on the horizontal plane, reaching Down below
    /// and Up above Center's height.
    /// </summary>
    internal sealed class Zone {
        public string Id, Name;
        public int Map;                 // 0 = toutes les cartes
        public Vector3 Center;
        public float Radius = 3f;       // demi-côté horizontal
        public float Up = 3f;           // au-dessus du centre
        public float Down = 1f;

        /// <summary>
        /// Example: Center y 10, Up 3, Down 1 accepts y from 9 to 13; with Radius 3, an offset of
        /// dx 2, dz 2 (8 ≤ 9) is inside, while dx 3, dz 1 (10 &gt; 9) is outside.
        /// </summary>
        public bool Contains(Vector3 p, int map) {
            // A map of 0 on either side acts as a wildcard, so Map 0 zones match everywhere and
            // every zone matches while the current map reads 0.
            if (Map != 0 && map != 0 && Map != map) return false;
            float dy = p.y - Center.y;
            if (dy > Up || dy < -Down) return false;
            float dx = p.x - Center.x, dz = p.z - Center.z;
            return dx * dx + dz * dz <= Radius * Radius;     // cercle dans le carré : moins de faux positifs aux angles
        }
    }

    /// <summary>
    /// One zone rule; Trigger picks the code path that checks it (kill, shoot, die, night, trap,
    /// stay, visit, visit_all, route) and which of Zone, Zones, From, To and Seconds it uses.
    /// </summary>
    internal sealed class ZoneAchievement {
        public string Id, Trigger, Zone, From, To;
        public string[] Zones;          // visit_all
        public float Seconds;           // stay / route
        public string Role = "any";     // any | village | wolf | hunter | villager | alchemist
        public bool WolfOnly;           // kill / trap : ne compter qu'une victime loup
        public Def Def;

        /// <summary>
        /// Def.GameCounter wins whenever it is non-null; Def.Counter is the fallback.
        /// </summary>
        public string CounterKey { get { return Def.GameCounter ?? Def.Counter; } }
    }

    internal sealed partial class Zones : MonoBehaviour {
        public static readonly List<Zone> All = new List<Zone>();
        public static readonly List<ZoneAchievement> Achievements = new List<ZoneAchievement>();

        private const string Relative = "Assets/achievements/zones.json";
        /// <summary>
        /// Uses what ModFiles.Resolve returns, or the relative path under ModFiles.ModDirectory
        /// when Resolve gives null.
        /// </summary>
        public static string FilePath { get { return ModFiles.Resolve(Relative) ?? Path.Combine(ModFiles.ModDirectory, Relative); } }

        private static Zones _instance;
        private static bool _show;
        private float _next;

        /// <summary>
        /// Zone ids the player was inside at the last sample; comparing against it detects entry
        /// and exit edges.
        /// </summary>
        private readonly HashSet<string> _inside = new HashSet<string>();
        private readonly Dictionary<string, float> _leftAt = new Dictionary<string, float>();
        /// <summary>
        /// Seconds inside per zone, summed over every visit in the current game because only
        /// NewGame resets it.
        /// </summary>
        private readonly Dictionary<string, float> _stay = new Dictionary<string, float>();
        private readonly HashSet<string> _visitedThisGame = new HashSet<string>();
        /// <summary>
        /// Stay and visit_all store the achievement id, visit stores id@zone, so each of these
        /// fires at most once per game.
        /// </summary>
        private readonly HashSet<string> _doneThisGame = new HashSet<string>();
        private readonly List<GameObject> _markers = new List<GameObject>();

        /// <summary>
        /// The admin commands are registered only if DevMode.Enabled is true at install time.
        /// </summary>
        public static void Install(GameObject host) {
            _instance = host.AddComponent<Zones>();
            Load();

            if (DevMode.Enabled) {
                AdminCommands.Register("Succès", "Noter ma position (zone)", CapturePosition);
                AdminCommands.Register("Succès", "Afficher / masquer les zones", () => { _show = !_show; _instance.RebuildMarkers(); });
                AdminCommands.Register("Succès", "Recharger les zones", () => { Load(); _instance.RebuildMarkers(); });
                AdminCommands.Register("Succès", "Tester les notifications", Toasts.Preview);
                // Les succès de zone valent en partie (pas en lobby) : un test de déclenchement ne peut pas partir
                // d'une attente d'entrée de zone, qui ne se produit jamais dans un lobby vide.
                AdminCommands.Register("Succès", "Valider la partie (test)", () => Registry.CommitGame(), () => Registry.InGame);
            }
        }

        // -- Chargement --

        private static Rarity ParseRarity(string r) {
            // Case-insensitive and accepts English and French spellings; null, empty or unknown
            // text falls back to Common.
            switch ((r ?? "").ToLowerInvariant()) {
                case "rare": return Rarity.Rare;
                case "epic": case "épique": return Rarity.Epic;
                case "legendary": case "légendaire": return Rarity.Legendary;
                default: return Rarity.Common;
            }
        }

        private static Zone Find(string id) {
            // Returns the first zone with that id, so a duplicate id shadows later ones.
            return id == null ? null : System.Linq.Enumerable.FirstOrDefault(All, z => z.Id == id);
        }

        private static int CurrentMap {
            get {
                GameManager gm = GameManager.Instance;
                // Zero when no valid GameManager network object exists, which Contains then treats
                // as matching any zone's map.
                return gm != null && gm.Object != null && gm.Object.IsValid ? gm.MapID : 0;
            }
        }

        public static bool InZone(string id, Vector3 p) {
            Zone z = Find(id);
            // An unknown or null zone id counts as outside.
            return z != null && z.Contains(p, CurrentMap);
        }

        /// <summary>
        /// "village" means any non-wolf role; "any", null and unrecognised filters all match, while
        /// a null player never does.
        /// </summary>
        public static bool RoleMatches(string filter, PlayerController p) {
            if (p == null) return false;
            switch (filter) {
                case "wolf": return p.Role == PlayerController.PlayerRole.Wolf;
                case "hunter": return p.Role == PlayerController.PlayerRole.Hunter;
                case "alchemist": return p.Role == PlayerController.PlayerRole.Alchemist;
                case "villager": return p.Role == PlayerController.PlayerRole.Villager;
                case "village": return p.Role != PlayerController.PlayerRole.Wolf;
                default: return true;
            }
        }

        private static void Count(ZoneAchievement a) { LycansMods.Shared.Achievements.Increment(a.CounterKey, 1); }

        /// <summary>
        /// A no-op before Install; without this call stay time, visits and once-per-game guards
        /// would carry into the next game.
        /// </summary>
        public static void NewGame() {
            if (_instance == null) return;
            _instance._inside.Clear(); _instance._leftAt.Clear(); _instance._stay.Clear(); _instance._visitedThisGame.Clear(); _instance._doneThisGame.Clear();
        }

        /// <summary>
        /// kill counts a non-hunter kill whose victim stood in the zone; shoot counts a hunter kill
        /// of a wolf while the shooter stood in the zone. Both need the role filter, and WolfOnly
        /// rules skip non-wolf victims.
        /// </summary>
        public static void OnLocalKill(PlayerController local, Vector3 victimPos, bool victimWolf, bool asHunter) {
            foreach (ZoneAchievement a in Achievements) {
                if (!RoleMatches(a.Role, local)) continue;
                if (a.WolfOnly && !victimWolf) continue;                             // défense de la zone : pas le villageois mangé
                if (a.Trigger == "kill" && !asHunter && InZone(a.Zone, victimPos)) Count(a);
                if (a.Trigger == "shoot" && asHunter && victimWolf && InZone(a.Zone, local.transform.position)) Count(a);
            }
        }

        /// <summary>
        /// Die and night rules test where the local player stands at that moment, not where they
        /// have been.
        /// </summary>
        public static void OnLocalDeath(PlayerController local) {
            foreach (ZoneAchievement a in Achievements) {
                if (a.Trigger == "die" && RoleMatches(a.Role, local) && InZone(a.Zone, local.transform.position)) Count(a);
            }
        }

        public static void OnNightSurvived(PlayerController local) {
            foreach (ZoneAchievement a in Achievements) if (a.Trigger == "night" && RoleMatches(a.Role, local) && InZone(a.Zone, local.transform.position)) Count(a);
        }

        // Le piège est compté pour son poseur, pas pour le joueur local.
        public static void OnTrap(PlayerController owner, PlayerController victim, Vector3 at) {
            // A null victim counts as non-wolf, so WolfOnly trap rules never fire for it.
            bool victimWolf = victim != null && victim.Role == PlayerController.PlayerRole.Wolf;
            foreach (ZoneAchievement a in Achievements) {
                if (a.Trigger == "trap" && RoleMatches(a.Role, owner) && (!a.WolfOnly || victimWolf) && InZone(a.Zone, at))
                    LycansMods.Shared.Achievements.ReportTo(owner, "inc", a.CounterKey, 1);
            }
        }

        private void Update() {
            // Runs before the in-game gate, so shown markers are built even outside a game once
            // zones exist.
            if (_show && _markers.Count == 0 && All.Count > 0) RebuildMarkers();
            if (!Registry.InGame || Time.unscaledTime < _next || Achievements.Count == 0) return;

            // Stay time is summed in these fixed increments rather than measured, so a 5 s stay
            // needs 25 samples inside.
            float step = 0.2f;
            _next = Time.unscaledTime + step;

            PlayerController local = PlayerController.Local;
            // Skipped samples leave _inside untouched, so the next tracked sample compares against
            // the last one taken.
            if (local == null || local.Object == null || !local.Object.IsValid || local.IsDead || GameManager.State.Current != GameState.EGameState.Play) return;

            Vector3 pos = local.transform.position;
            int map = CurrentMap;
            foreach (Zone z in All) {
                bool inNow = z.Contains(pos, map);
                bool wasIn = _inside.Contains(z.Id);
                if (inNow && !wasIn) {
                    _inside.Add(z.Id);
                    _visitedThisGame.Add(z.Id);
                    OnEnter(local, z);
                } else if (!inNow && wasIn) {
                    _inside.Remove(z.Id);
                    // The exit time feeds route rules whose From is this zone.
                    _leftAt[z.Id] = Time.unscaledTime;
                }
                if (inNow) {
                    float t;
                    _stay[z.Id] = (_stay.TryGetValue(z.Id, out t) ? t : 0f) + step;
                }
            }

            // Checked after the zone pass, so a threshold reached on this sample counts
            // immediately.
            foreach (ZoneAchievement a in Achievements) {
                float stayed;
                // Example: Seconds 10 is met on the 50th sample inside a.Zone, which may be spread
                // over several visits.
                if (a.Trigger == "stay" && !_doneThisGame.Contains(a.Id) && RoleMatches(a.Role, local) && a.Zone != null && _stay.TryGetValue(a.Zone, out stayed) && stayed >= a.Seconds) {
                    _doneThisGame.Add(a.Id);
                    Count(a);
                }
                if (a.Trigger == "visit_all" && !_doneThisGame.Contains(a.Id) && a.Zones != null && a.Zones.Length != 0 && RoleMatches(a.Role, local)
                    && System.Linq.Enumerable.All(a.Zones, _visitedThisGame.Contains)) {
                    _doneThisGame.Add(a.Id);
                    Count(a);
                }
            }
        }

        private void OnEnter(PlayerController local, Zone z) {
            foreach (ZoneAchievement a in Achievements) {
                if (!RoleMatches(a.Role, local)) continue;
                // HashSet.Add returns false for a key already present, which stops repeat counts
                // of the same visit rule.
                if (a.Trigger == "visit" && a.Zone == z.Id && _doneThisGame.Add(a.Id + "@" + z.Id)) Count(a);
                // Route rules have no once-per-game guard and count on every qualifying entry into
                // To.
                if (a.Trigger == "route" && a.To == z.Id && a.From != null) {
                    float left;
                    // Start time is now if the player is still inside From, else the last exit,
                    // else a far-past -999. Example: leaving From at 100 s and entering To at 104
                    // s passes a 5 s limit (4 ≤ 5).
                    float from = _inside.Contains(a.From) ? Time.unscaledTime : _leftAt.TryGetValue(a.From, out left) ? left : -999f;
                    if (Time.unscaledTime - from <= a.Seconds) Count(a);
                }
            }
        }

        private static void CapturePosition() {
            // Invariant culture keeps a dot as decimal separator, so the JSON stays valid on
            // comma-decimal locales.
            string F(float v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

            PlayerController local = PlayerController.Local;
            if (local == null) return;
            Vector3 p = local.transform.position;
            // The id is numbered from the current zone count; radius 3, up 3 and down 1 match
            // Zone's field defaults.
            string json = "{ \"id\": \"zone_" + (All.Count + 1) + "\", \"name\": \"\", \"map\": " + CurrentMap
                + ", \"x\": " + F(p.x) + ", \"y\": " + F(p.y) + ", \"z\": " + F(p.z) + ", \"radius\": 3, \"up\": 3, \"down\": 1 }";
            GUIUtility.systemCopyBuffer = json;
            Log.Info("[Achievements][Zone] " + json);
            Toasts.Notify("Position notée", "x " + F(p.x) + " · y " + F(p.y) + " · z " + F(p.z) + " (copiée)", "▲", Pal.Gold, "ZONE");
        }

        private void RebuildMarkers() {
            // Old markers are destroyed first, so hiding reduces to this cleanup followed by the
            // early return.
            foreach (GameObject m in _markers) {
                if (m != null) Destroy(m);
            }
            _markers.Clear();
            if (!_show) return;

            Shader shader = Shader.Find("Sprites/Default");
            foreach (Zone z in All) {
                GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // Without its collider the marker has no physical presence in the scene.
                Destroy(marker.GetComponent<Collider>());
                marker.name = "Zone " + z.Id;
                float height = z.Up + z.Down;
                // Unity's cylinder is 2 units tall around its pivot, hence the (Up - Down) / 2
                // shift and the height / 2 scale. Example: Up 3, Down 1 gives height 4, offset +1,
                // spanning Center.y - 1 to Center.y + 3.
                marker.transform.position = z.Center + Vector3.up * ((z.Up - z.Down) / 2f);
                marker.transform.localScale = new Vector3(z.Radius * 2f, height / 2f, z.Radius * 2f);
                Renderer renderer = marker.GetComponent<Renderer>();
                // If the shader is missing the primitive keeps its default material.
                if (shader != null) renderer.material = new Material(shader) { color = new Color(0.9f, 0.7f, 0.2f, 0.25f) };
                _markers.Add(marker);
            }
            Toasts.Notify("Zones", _show ? All.Count + " zone(s) affichée(s)" : "Zones masquées", "▲", Pal.Gold, "ZONE");
        }
    }
}
