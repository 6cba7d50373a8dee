using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Contexte typé de `GameManager.CheckForEndGame` : loups et autres joueurs en vie, et
    /// les scores.
    /// </summary>
    public sealed class VictoryContext
    {
        /// <summary>
        /// View over the pipeline data; fromScore, wolves and others are set by Run before any step
        /// sees them.
        /// </summary>
        private readonly IDictionary<string, object> _data;

        internal VictoryContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>Vrai quand ce passage est l'évaluation de score.</summary>
        public bool FromScore { get { return (bool)_data["fromScore"]; } }

        public int WolvesAlive { get { return (int)_data["wolves"]; } }

        public int OthersAlive { get { return (int)_data["others"]; } }

        public bool IsMeeting
        {
            get { return GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting; }
        }

        /// <summary>
        /// Read live from GameManager.Instance, so it assumes a game manager exists while rules
        /// run.
        /// </summary>
        public int Score { get { return GameManager.Instance.Score; } }

        public int MaxScore { get { return GameManager.Instance.MaxScore; } }
    }

    /// <summary>
    /// Règle de fin de partie : la première règle qui donne un avis sur le comptage
    /// (`CheckForEndGame`) tranche et annule la suite.
    /// </summary>
    public static class VictoryRules
    {
        public const string Method = "GameManager.CheckForEndGame";

        /// <summary>Clé de la décision dans les données du pipeline.</summary>
        private const string DecisionKey = "decision";

        public static void Decide(
            int priority,
            string owner,
            Func<VictoryContext, VictoryDecision> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                VictoryDecision decision = step(new VictoryContext(data));
                // NoOpinion leaves the data untouched so the next rule by priority still gets a
                // say.
                if (decision == VictoryDecision.NoOpinion)
                {
                    return;
                }

                // The decision is stored boxed and cancel is set, so the first rule with an
                // opinion ends the chain.
                data[DecisionKey] = Boxed[(int)decision];
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>Décision de la chaîne — NoOpinion si aucune règle ne s'en mêle.</summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            IDictionary<string, object> data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[(int)VictoryDecision.NoOpinion],
                ["cancel"] = HookPipeline.False,
            };
            HookPipeline.RunBefore(Method, data);
            // Returned as int; the Boxed array must cover every VictoryDecision value, indexed by
            // its numeric value.
            return (int)data[DecisionKey];
        }

        // Boxé une fois : pas de ré-allocation à chaque fin de partie.
        private static readonly object[] Boxed =
        {
            0,
            1,
            2,
            3,
        };
    }
}
