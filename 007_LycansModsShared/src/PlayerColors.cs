using System;

namespace LycansMods.Shared
{
    /// <summary>
    /// Les couleurs des joueurs, fournies par le mod Couleurs et lues par les autres (potion
    /// Caméléon, skins, grimoire). Le mod publie ses fonctions dans les données de l'AppDomain, si
    /// bien que chaque copie de cette classe voit la même chose ; sans lui, rien n'est disponible.
    /// Une couleur est un index dans la palette du jeu.
    /// </summary>
    public static class PlayerColors
    {
        private const string GetKey = "LycansMods.PlayerColors.Get";
        private const string SetKey = "LycansMods.PlayerColors.Set";
        private const string CountKey = "LycansMods.PlayerColors.Count";
        private const string ShownKey = "LycansMods.PlayerColors.Shown";
        private const string DisguiseKey = "LycansMods.PlayerColors.Disguise";

        /// <summary>
        /// Le mod Couleurs : la couleur choisie d'un joueur (par index de joueur), son écriture, et
        /// la taille de la palette.
        /// </summary>
        public static void PublishImplementation(Func<int, int> get, Action<int, int> set, Func<int> count)
        {
            AppDomain.CurrentDomain.SetData(GetKey, get);
            AppDomain.CurrentDomain.SetData(SetKey, set);
            AppDomain.CurrentDomain.SetData(CountKey, count);
        }

        /// <summary>
        /// The disguise: the colour a player shows (the chosen one when none is borrowed), and how to
        /// borrow one (-1 gives it back).
        /// </summary>
        public static void PublishDisguise(Func<int, int> shown, Action<int, int> disguise)
        {
            AppDomain.CurrentDomain.SetData(ShownKey, shown);
            AppDomain.CurrentDomain.SetData(DisguiseKey, disguise);
        }

        public static bool IsAvailable => AppDomain.CurrentDomain.GetData(GetKey) is Func<int, int>;

        /// <summary>Le nombre de couleurs de la palette ; 0 sans le mod ou avant que le jeu l'ait chargée.</summary>
        public static int Count => AppDomain.CurrentDomain.GetData(CountKey) is Func<int> count ? count() : 0;

        /// <summary>
        /// The colour the player wears, a borrowed one included. Without the Colours mod each player
        /// keeps the game's own, its index; -1 for no player.
        /// </summary>
        public static int Get(PlayerController player)
        {
            if (player == null) return -1;
            int index = player.Index;
            if (AppDomain.CurrentDomain.GetData(ShownKey) is Func<int, int> shown) return shown(index);
            if (AppDomain.CurrentDomain.GetData(GetKey) is Func<int, int> get) return get(index);
            return index;
        }

        /// <summary>
        /// Fait porter au joueur une autre couleur que la sienne (-1 la lui rend). Le choix du joueur
        /// n'est pas touché quand le mod publie le déguisement ; sans lui, c'est ce choix qui change.
        /// N'a d'effet que là où le mod a l'autorité sur l'état.
        /// </summary>
        public static void Set(PlayerController player, int color)
        {
            if (player == null) return;
            int index = player.Index;
            if (AppDomain.CurrentDomain.GetData(DisguiseKey) is Action<int, int> disguise) disguise(index, color);
            else (AppDomain.CurrentDomain.GetData(SetKey) as Action<int, int>)?.Invoke(index, color);
        }
    }
}
