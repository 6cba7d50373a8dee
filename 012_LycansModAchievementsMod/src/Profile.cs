/*
 * Holds the local player's unlocks, tier levels with their dates, counters, sets and progress in
 * memory. It round-trips them through a JSON file under the BepInEx root. Load falls back to an
 * empty profile when the file is missing or unreadable. Save writes to a temporary file first and
 * then moves it into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace LycansMod.AchievementsMod
{
    /// <summary>Profil du joueur local, persisté en JSON dans BepInEx/LycansAchievements/profile.json.</summary>
    internal sealed partial class Profile
    {
        /// <summary>
        /// The "o" format gives a UTC timestamp that parses back without loss.
        /// </summary>
        public string CreatedAt = DateTime.UtcNow.ToString("o");
        public readonly Dictionary<string, string> Unlocked = new Dictionary<string, string>();
        public readonly Dictionary<string, int> TierLevel = new Dictionary<string, int>();
        public readonly Dictionary<string, Dictionary<int, string>> TierDates = new Dictionary<string, Dictionary<int, string>>();
        public readonly Dictionary<string, long> Counters = new Dictionary<string, long>();
        public readonly Dictionary<string, List<string>> Sets = new Dictionary<string, List<string>>();
        public readonly Dictionary<string, long> Progress = new Dictionary<string, long>();

        /// <summary>
        /// A missing or null key reads as 0. SetOf then returns a new list that is not stored in
        /// Sets, so adding to it is lost, while removing from a stored list works.
        /// </summary>
        public long Get(string key) => key != null && Counters.TryGetValue(key, out var v) ? v : 0;
        public List<string> SetOf(string key) => key != null && Sets.TryGetValue(key, out var l) ? l : new List<string>();

        public static string FilePath => System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "LycansAchievements", "profile.json");

        public JObject ToJson()
        {
            var obj = new JObject
            {
                ["version"] = 1,
                ["createdAt"] = CreatedAt,
                ["unlocked"] = JObject.FromObject(Unlocked),
                ["tiers"] = new JObject(),
                ["counters"] = JObject.FromObject(Counters),
                ["sets"] = JObject.FromObject(Sets),
                ["progress"] = JObject.FromObject(Progress),
            };
            // Each id's tier data is written as {"level": n, "dates": {"1": date, …}}. The integer
            // keys use the invariant culture so the file does not vary with the locale. Dates for
            // an id that has no TierLevel entry are not written.
            foreach (var kv in TierLevel)
            {
                var dates = new JObject();
                if (TierDates.TryGetValue(kv.Key, out var d))
                    foreach (var e in d) dates[e.Key.ToString(CultureInfo.InvariantCulture)] = e.Value;
                ((JObject)obj["tiers"])[kv.Key] = new JObject { ["level"] = kv.Value, ["dates"] = dates };
            }
            return obj;
        }

        public static Profile Load()
        {
            try
            {
                // Any read or parse failure, including one inside FromJson, ends in the catch. The
                // unreadable file is copied over any older .bak and a blank profile is returned,
                // so the next Save replaces the original.
                if (System.IO.File.Exists(FilePath))
                    return FromJson(JObject.Parse(System.IO.File.ReadAllText(FilePath)));
            }
            catch (Exception ex)
            {
                LycansMods.Shared.Log.Warning($"[Achievements] Profil illisible ({ex.Message}) : copie gardée, nouveau profil.");
                try { System.IO.File.Copy(FilePath, FilePath + ".bak", true); } catch { }
            }
            return new Profile();
        }

        public void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                // The temporary file means a failed write leaves the existing profile untouched.
                // The delete is required because File.Move throws when the destination already
                // exists.
                var tmp = FilePath + ".tmp";
                System.IO.File.WriteAllText(tmp, ToJson().ToString());
                if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
                System.IO.File.Move(tmp, FilePath);
            }
            catch (Exception ex) { LycansMods.Shared.Log.Warning("[Achievements] Enregistrement du profil impossible : " + ex.Message); }
        }
    }
}
