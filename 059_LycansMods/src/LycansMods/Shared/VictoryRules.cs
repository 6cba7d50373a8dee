using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Le déroulement du checkup de victoire
    /// (<c>GameManager.CheckForEndGame</c>), exposé comme une règle composée :
    /// chaque mod ajoute son critère par un <b>score de priorité</b>.
    ///
    /// Un critère qui a évalué la partie répond Continue / Village / Loups et
    /// annule la suite ; sans avis (NoOpinion), il laisse passer.
    /// </summary>
    public static class VictoryRules
    {
        public const string Method = "GameManager.CheckForEndGame";
        private const string DecisionKey = "decision";

        /// <summary>
        /// Ajoute une condition de fin de partie.
        /// </summary>
        public static void Decide(int priority, string owner, System.Func<VictoryContext, VictoryDecision> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                var decision = step(new VictoryContext(data));
                if (decision == VictoryDecision.NoOpinion) return;
                // Boxed is indexed by the enum value, so VictoryDecision values must stay between
                // 0 and 3.
                data[DecisionKey] = Boxed[(int)decision];
                // A criterion that gives a verdict sets cancel, which the class summary describes
                // as stopping the criteria after it. NoOpinion returns before this point and
                // leaves both keys unchanged.
                data["cancel"] = HookPipeline.True; // le résultat vient d’ici
            });
        }

        /// <summary>
        /// Décision de fin de partie, par les étapes enregistrées
        /// (<c>NoOpinion</c> si personne n’a d’avis).
        /// </summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            // The decision starts as NoOpinion, so Run returns 0 when no step answers.
            var data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[(int)VictoryDecision.NoOpinion],
                ["cancel"] = HookPipeline.False,
            };
            HookPipeline.RunBefore(Method, data);
            // The result is the integer value of VictoryDecision, for example 3 for Wolves.
            return (int)data[DecisionKey];
        }

        /// <summary>
        /// These are pre-boxed decision values, reused instead of boxing the integer on every call.
        /// </summary>
        private static readonly object[] Boxed = { 0, 1, 2, 3 };
    }

    /// <summary>État de la partie et vainqueur d’un critère.</summary>
    public sealed class VictoryContext
    {
        private readonly IDictionary<string, object> _data;

        internal VictoryContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>
        /// Le checkup vient du score (<c>GameManager.CheckScoreVictory</c>).
        /// </summary>
        public bool FromScore => (bool)_data["fromScore"];

        /// <summary>Loups encore en vie dans la partie.</summary>
        public int WolvesAlive => (int)_data["wolves"];

        /// <summary>Villageois et autres joueurs encore en vie dans la partie.</summary>
        public int OthersAlive => (int)_data["others"];

        /// <summary>
        /// La partie est en phase de réunion.
        /// </summary>
        public bool IsMeeting
            => GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting;

        /// <summary>Score de la partie.</summary>
        public int Score => GameManager.Instance.Score;

        /// <summary>Score à atteindre pour terminer la partie.</summary>
        public int MaxScore => GameManager.Instance.MaxScore;
    }
}
