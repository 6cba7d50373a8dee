namespace LycansMods.Shared
{
    /// <summary>
    /// Les chapitres du grimoire où un mod se range (<see cref="ModConfigSection.Chapter"/>), dans
    /// l'ordre du sommaire. Un id absent de la liste est lu comme « rules ».
    /// </summary>
    public static class ModChapters
    {
        public static readonly string[] All = { "roles", "potions", "items", "world", "rules", "players" };
    }
}
