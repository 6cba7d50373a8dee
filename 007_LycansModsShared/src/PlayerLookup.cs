namespace LycansMods.Shared
{
    /// <summary>Retrouver un joueur par son index (celui que portent les actions réseau et les états des mods).</summary>
    public static class PlayerLookup
    {
        /// <summary>Une partie est en cours : <see cref="PlayerRegistry"/> a ses joueurs.</summary>
        public static bool Ready
        {
            get { return PlayerRegistry.Instance != null; }
        }

        /// <summary>Le joueur de cet index, sinon null (parti, ou pas de partie).</summary>
        public static PlayerController ByIndex(int index)
        {
            PlayerController found = null;
            PlayerRegistry.ForEach(p => { if (found == null && p != null && p.Index == index) found = p; });
            return found;
        }
    }
}
