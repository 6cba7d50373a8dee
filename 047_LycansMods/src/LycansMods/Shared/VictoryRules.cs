using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Ce qu'un mod décide pour la fin de partie.</summary>
    public enum VictoryDecision
    {
        /// <summary>
        /// Values double as indexes into Boxed and as the number Run returns: 0 to 3.
        /// </summary>
        NoOpinion,
        /// <summary>La partie continue : pas de gagnant/perdant ENCORE.</summary>
        Continue,
        Village,
        Wolves,
    }

    /// <summary>Ce qu'une étape voit d'un appel à GameManager.CheckForEndGame.</summary>
    public sealed class VictoryContext
    {
        private readonly IDictionary<string, object> _data;

        /// <summary>
        /// These keys are set by VictoryRules.Run; a context built from another table would throw
        /// here.
        /// </summary>
        public bool FromScore => (bool)_data["fromScore"];

        public int WolvesAlive => (int)_data["wolves"];
        public int OthersAlive => (int)_data["others"];

        /// <summary>Vrai pendant la phase de vote. À lire avant de décider.</summary>
        public bool IsMeeting => GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting;

        internal VictoryContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>
        /// Read live from GameManager.Instance, not from the call data.
        /// </summary>
        public int Score => GameManager.Instance.Score;
        public int MaxScore => GameManager.Instance.MaxScore;
    }

    public static class VictoryRules
    {
        public const string Method = "GameManager.CheckForEndGame";

        private const string DecisionKey = "decision";

        /// <summary>
        /// Pre-boxed ints reused for every call, indexed by VictoryDecision.
        /// </summary>
        private static readonly object[] Boxed = { 0, 1, 2, 3 };

        /// <summary>Enregistre une étape qui peut trancher la fin de partie ; un verdict
        /// marque l'appel comme annulé.</summary>
        public static void Decide(int priority, string owner, Func<VictoryContext, VictoryDecision> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                var decision = step(new VictoryContext(data));
                if (decision == VictoryDecision.NoOpinion)
                    return;

                // Each deciding step overwrites the value, so of several steps the last to run and
                // give a verdict wins.
                data[DecisionKey] = Boxed[(int)decision];
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>Appelé par le hook d'origine. Rend la décision retenue, en nombre.</summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            // Starts as NoOpinion with cancel false; with no step registered Run returns 0.
            var data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[(int)VictoryDecision.NoOpinion],
                ["cancel"] = HookPipeline.False,
            };
            HookPipeline.RunBefore(Method, data);
            return (int)data[DecisionKey];
        }
    }
}
