using System.Linq;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.AchievementsMod
{
    /// <summary>
    /// Le grimoire montre toujours UN profil, le sien ou celui d'un joueur de la partie :
    /// les onglets lisent les valeurs de ce profil via ces helpers, jamais via le tien.
    /// </summary>
    internal static class Shown
    {
        /// <summary>
        /// While Remote is set, every tab shows that decoded profile; Mine() goes back to the local
        /// one.
        /// </summary>
        public static Profile Remote;
        public static string Owner;
        private static readonly System.Collections.Generic.HashSet<string> Empty = new System.Collections.Generic.HashSet<string>();

        public static bool IsRemote => Remote != null;
        public static Profile Profile => Remote ?? Registry.Profile;
        /// <summary>
        /// Another player's last-game set is never shared, so it shows as empty.
        /// </summary>
        public static System.Collections.Generic.HashSet<string> LastGame => IsRemote ? Empty : Registry.LastGame;

        public static void Mine() { Remote = null; Owner = null; }

        public static bool IsUnlocked(Def d) => d.IsChallenge ? Level(d) > 0 : Profile.Unlocked.ContainsKey(d.Id);
        public static int Level(Def d) => Profile.TierLevel.TryGetValue(d.Id, out var l) ? l : 0;
        /// <summary>
        /// Levels above the tier count still count as complete.
        /// </summary>
        public static bool IsComplete(Def d) => d.IsChallenge ? Level(d) >= d.Tiers.Length : IsUnlocked(d);

        public static long ProgressOf(Def d)
        {
            if (!IsRemote) return Registry.ProgressOf(d);
            if (d.Set != null) return Profile.SetOf(d.Set).Count;
            // Remote profiles only carry plain counters, so game counters read as 0 and set sizes
            // come from the sets that were rebuilt.
            if (d.GameCounter != null) return 0; // figé hors partie
            return d.Counter != null ? Profile.Get(d.Counter) : 0;
        }

        /// <summary>Renommée cumulée des succès visibles du profil affiché.</summary>
        public static int Renown => Registry.Defs.Where(Registry.IsVisible)
            .Sum(d => d.IsChallenge ? Level(d) * d.Points : IsUnlocked(d) ? d.Points : 0);

        public static void Totals(out int done, out int total)
        {
            done = total = 0;
            foreach (var d in Registry.Defs.Where(Registry.IsVisible))
            {
                total += d.IsChallenge ? d.Tiers.Length : 1;
                // Level is capped at the tier count so done never goes past total.
                done += d.IsChallenge ? System.Math.Min(Level(d), d.Tiers.Length) : (IsUnlocked(d) ? 1 : 0);
            }
        }
    }
}
