/*
 * Achievement domains and rarity tiers, with rarity ordered from Common (0) to Legendary (3).
 */
namespace LycansMod.AchievementsMod {
    internal enum Domain {
        Achievements = 0,
        Challenges = 1,
        Mods = 2,
        Stats = 3,
    }

    internal enum Rarity {
        Common = 0,
        Rare = 1,
        Epic = 2,
        Legendary = 3,
    }
}
