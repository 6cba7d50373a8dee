using System;
using System.IO;
using System.Linq;
using LycansMods.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LycansMod.AchievementsMod {
    internal sealed partial class Zones {
        /// <summary>
        /// Lit zones.json : « zones » (id, name, map, x, y, z, radius, up, down — la forme que note
        /// CapturePosition) et « achievements » (le succès : id, name, description, icon, category,
        /// rarity, hidden, hint, counter ou gameCounter, goal ou tiers ; son déclencheur : trigger,
        /// zone, zones, from, to, seconds, role, wolfOnly). Sans fichier, aucune zone.
        /// </summary>
        public static void Load() {
            All.Clear(); Achievements.Clear();
            string path = ModFiles.Resolve(Relative);
            if (path == null) return;
            try {
                JObject root = JObject.Parse(File.ReadAllText(path));
                foreach (JObject z in (root["zones"] as JArray ?? new JArray()).OfType<JObject>()) {
                    All.Add(new Zone {
                        Id = (string)z["id"], Name = (string)z["name"], Map = (int?)z["map"] ?? 0,
                        Center = new Vector3((float?)z["x"] ?? 0f, (float?)z["y"] ?? 0f, (float?)z["z"] ?? 0f),
                        Radius = (float?)z["radius"] ?? 3f, Up = (float?)z["up"] ?? 3f, Down = (float?)z["down"] ?? 1f,
                    });
                }
                foreach (JObject a in (root["achievements"] as JArray ?? new JArray()).OfType<JObject>()) {
                    string id = (string)a["id"];
                    if (string.IsNullOrEmpty(id)) continue;
                    long[] tiers = a["tiers"] is JArray t ? t.Select(v => (long)v).ToArray() : null;
                    string gameCounter = (string)a["gameCounter"];
                    // Sans clé donnée, le succès compte sur un compteur de carrière à son nom.
                    Def d = new Def {
                        Id = id, Name = (string)a["name"] ?? id, Description = (string)a["description"] ?? "",
                        Icon = (string)a["icon"] ?? "▲", Category = (string)a["category"] ?? "Lieux",
                        Rarity = ParseRarity((string)a["rarity"]), Hidden = (bool?)a["hidden"] ?? false, Hint = (string)a["hint"],
                        GameCounter = gameCounter, Counter = gameCounter == null ? (string)a["counter"] ?? "zone_" + id : null,
                        Tiers = tiers, Goal = tiers == null ? (long?)a["goal"] ?? 1 : 0,
                    };
                    Registry.Add(d);
                    Achievements.Add(new ZoneAchievement {
                        Id = id, Trigger = (string)a["trigger"], Zone = (string)a["zone"], From = (string)a["from"], To = (string)a["to"],
                        Zones = a["zones"] is JArray zs ? zs.Select(v => (string)v).ToArray() : null,
                        Seconds = (float?)a["seconds"] ?? 0f, Role = (string)a["role"] ?? "any", WolfOnly = (bool?)a["wolfOnly"] ?? false,
                        Def = d,
                    });
                }
                Log.Info("[Achievements] Zones : " + All.Count + " zone(s), " + Achievements.Count + " succès de lieu.");
            } catch (Exception e) {
                All.Clear(); Achievements.Clear();
                Log.Warning("[Achievements] Zones illisibles (" + path + ") : " + e.Message);
            }
        }
    }
}
