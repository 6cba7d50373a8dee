using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>État vu par une étape de décision de fin de partie.</summary>
    public sealed class VictoryContext
    {
        private readonly IDictionary<string, object> _data;

        internal VictoryContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>
        /// These casts throw if the data was not built by Run with these keys and types.
        /// </summary>
        public bool FromScore => (bool)_data["fromScore"];

        public int WolvesAlive => (int)_data["wolves"];

        public int OthersAlive => (int)_data["others"];

        /// <summary>
        /// Read live from the game, not from the data dictionary.
        /// </summary>
        public bool IsMeeting =>
            GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting;

        public int Score => GameManager.Instance.Score;

        public int MaxScore => GameManager.Instance.MaxScore;
    }

    /// <summary>
    /// Étapes de décision de fin de partie, branchées avant la vérification du jeu :
    /// la première étape qui tranche annule la décision du jeu.
    /// </summary>
    public static class VictoryRules
    {
        public const string Method = "GameManager.CheckForEndGame";

        private const string DecisionKey = "decision";

        /// <summary>
        /// Pre-boxed values indexed by VictoryDecision, so the hook data avoids a new box on each
        /// check; a new enum value needs an entry here.
        /// </summary>
        private static readonly object[] Boxed = { 0, 1, 2, 3 };

        public static void Decide(int priority, string owner, Func<VictoryContext, VictoryDecision> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, (IDictionary<string, object> data) =>
            {
                VictoryDecision decision = step(new VictoryContext(data));
                // NoOpinion leaves the decision and cancel flag untouched, so later steps still
                // run and the game's own check decides.
                if (decision == VictoryDecision.NoOpinion)
                {
                    return;
                }
                data[DecisionKey] = Boxed[(int)decision];
                // Cancel makes this step's decision final and skips the game's own end-of-game
                // check.
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>Passe les étapes enregistrées et rend la décision retenue
        /// (valeur de <see cref="VictoryDecision"/>).</summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            var data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[0],
                ["cancel"] = HookPipeline.False,
            };
            HookPipeline.RunBefore(Method, data);
            return (int)data[DecisionKey];
        }
    }
}
