// The players of the running session, in join order. Its Instance exists
// only while a session runs (a GameManager); outside one, nobody is enumerated. Each walk is over a copy, so an
// action may make a player leave without upsetting the next ones.
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;

namespace LycansMods.Shared
{
    public class PlayerRegistry
    {
        private static readonly PlayerRegistry Session = new PlayerRegistry();

        /// <summary>The registry of the running session; null without one.</summary>
        public static PlayerRegistry Instance => GameManager.Instance != null ? Session : null;

        public static int Count => Players().Count(p => p != null);

        public static void ForEach(Action<PlayerController> action)
        {
            foreach (PlayerController player in Players()) action(player);
        }

        public static IEnumerable<PlayerController> Where(Func<PlayerController, bool> predicate) => Players().Where(predicate);

        /// <summary>The player of this PlayerRef, or null.</summary>
        public static PlayerController GetPlayer(PlayerRef player) => Players().FirstOrDefault(p => p != null && p.Ref == player);

        private static PlayerController[] Players() => Instance != null ? UnityEngine.Object.FindObjectsOfType<PlayerController>() : new PlayerController[0];
    }
}
