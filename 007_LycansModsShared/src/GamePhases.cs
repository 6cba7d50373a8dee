namespace LycansMods.Shared
{
    /// <summary>
    /// Faire avancer la partie à la main (menu Administration, événements des mods), sur l'hôte :
    /// la nuit qui tombe (18 h), l'aube (6 h, que suit le meeting), la fin du vote.
    /// </summary>
    public static class GamePhases
    {
        private const float Nightfall = 18f;
        private const float Dawn = 6f;

        private static bool IsHost
        {
            get
            {
                GameManager game = GameManager.Instance;
                return game != null && game.Runner != null && game.Runner.IsServer && GameManager.State != null;
            }
        }

        private static bool IsNight
        {
            get
            {
                float time = GameManager.LightingManager.TimeOfDay;
                return time >= Nightfall || time < Dawn;
            }
        }

        /// <summary>Le jour, pendant la chasse, hors d'une transition.</summary>
        public static bool CanStartNight
        {
            get
            {
                return IsHost && GameManager.LightingManager != null && !GameManager.LightingManager.IsTransition
                    && GameManager.State.Current == GameState.EGameState.Play && !IsNight;
            }
        }

        /// <summary>La nuit, pendant la chasse, hors d'une transition.</summary>
        public static bool CanStartDawn
        {
            get
            {
                return IsHost && GameManager.LightingManager != null && !GameManager.LightingManager.IsTransition
                    && GameManager.State.Current == GameState.EGameState.Play && IsNight;
            }
        }

        /// <summary>Un vote est ouvert.</summary>
        public static bool CanEndVote
        {
            get { return IsHost && GameManager.State.Current == GameState.EGameState.Meeting && GameManager.Instance.CanVote; }
        }

        public static void StartNight()
        {
            if (!CanStartNight) return;
            GameManager.LightingManager.TimeOfDay = Nightfall;
            Log.Info("[GamePhases] La nuit tombe.");
        }

        /// <summary>Le jour : la nuit tombe ; la nuit : l'aube vient.</summary>
        public static void Transition()
        {
            if (CanStartNight)
            {
                StartNight();
                return;
            }
            if (!CanStartDawn) return;
            GameManager.LightingManager.TimeOfDay = Dawn;
            Log.Info("[GamePhases] L'aube se lève.");
        }

        /// <summary>Clôt le vote en cours : dépouillement et élimination, comme quand tous ont voté.</summary>
        public static void EndVote()
        {
            if (!CanEndVote) return;
            Log.Info("[GamePhases] Vote terminé par l'admin.");
            GameManager.Instance.EndVote();
        }
    }
}
