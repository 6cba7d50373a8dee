/*
 * Rebuilds a Profile from its JSON object. Each known section is copied into the matching
 * collection only when it is a JSON object, so a missing or wrongly typed section leaves that
 * collection as a new Profile has it.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace LycansMod.AchievementsMod
{
    internal sealed partial class Profile
    {
        /// <summary>
        /// L'inverse de ToJson : une section absente reste vide, un palier sans date n'en a pas.
        /// </summary>
        public static Profile FromJson(JObject obj)
        {
            var p = new Profile();
            // A null object gives back the new Profile untouched instead of failing.
            if (obj == null) return p;
            if (obj["createdAt"] != null) p.CreatedAt = (string)obj["createdAt"];
            if (obj["unlocked"] is JObject unlocked)
                foreach (var kv in unlocked) p.Unlocked[kv.Key] = (string)kv.Value ?? "";
            if (obj["tiers"] is JObject tiers)
                foreach (var kv in tiers)
                {
                    if (!(kv.Value is JObject tier)) continue;
                    p.TierLevel[kv.Key] = (int?)tier["level"] ?? 0;
                    var dates = new Dictionary<int, string>();
                    if (tier["dates"] is JObject d)
                        foreach (var e in d)
                            if (int.TryParse(e.Key, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n))
                                dates[n] = (string)e.Value;
                    p.TierDates[kv.Key] = dates;
                }
            if (obj["counters"] is JObject counters)
                foreach (var kv in counters) p.Counters[kv.Key] = (long?)kv.Value ?? 0;
            if (obj["sets"] is JObject sets)
                foreach (var kv in sets)
                    if (kv.Value is JArray list) p.Sets[kv.Key] = list.ToObject<List<string>>();
            if (obj["progress"] is JObject progress)
                foreach (var kv in progress) p.Progress[kv.Key] = (long?)kv.Value ?? 0;
            return p;
        }
    }
}
