using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Fin de partie. <c>GameManager.CheckForEndGame</c> (before) reçoit
    /// data = { fromScore, wolves, others, decision }.
    ///
    /// decision : 0 = la règle normale s'applique, sinon la décision
    /// (<see cref="VictoryDecision"/>) du premier mod qui tranche.
    /// </summary>
    public sealed class VictoryContext
    {
        private readonly IDictionary<string, object> _data;

        internal VictoryContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>
        /// These casts require Run to have filled the keys with the types it uses: bool for
        /// fromScore, int for the counts.
        /// </summary>
        public bool FromScore { get { return (bool)_data["fromScore"]; } }
        public int WolvesAlive { get { return (int)_data["wolves"]; } }
        public int OthersAlive { get { return (int)_data["others"]; } }

        public bool IsMeeting
        {
            get
            {
                return GameManager.State != null
                    && GameManager.State.Current == GameState.EGameState.Meeting;
            }
        }

        /// <summary>
        /// Read live from GameManager, so GameManager.Instance must exist when a step reads Score.
        /// </summary>
        public int Score { get { return GameManager.Instance.Score; } }
        public int MaxScore { get { return GameManager.Instance.MaxScore; } }
    }

    public static class VictoryRules
    {
        public const string Method = "GameManager.CheckForEndGame";
        private const string DecisionKey = "decision";

        public static void Decide(int priority, string owner, Func<VictoryContext, VictoryDecision> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                VictoryDecision decision = step(new VictoryContext(data));
                // NoOpinion leaves data untouched, so later steps still run and the normal rule keeps
                // applying.
                if (decision == VictoryDecision.NoOpinion) return;
                // Setting cancel after the decision stops later Before steps, so the first mod to
                // decide wins.
                data[DecisionKey] = Boxed[(int)decision];
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>La décision des mods, ou 0 (<see cref="VictoryDecision.NoOpinion"/>).</summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[0],
                ["cancel"] = HookPipeline.False
            };
            HookPipeline.RunBefore(Method, data);
            // The unboxing to int works because only values from Boxed are stored under this key.
            return (int)data[DecisionKey];
        }

        // Décisions déjà boxées, réutilisées à chaque appel.
        private static readonly object[] Boxed = { 0, 1, 2, 3 };
    }
}
