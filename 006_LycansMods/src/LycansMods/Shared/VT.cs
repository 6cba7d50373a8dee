using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Ce qu'un mod sait au moment où le jeu vérifie la fin de partie.
    /// </summary>
    public sealed class VictoryContext
    {
        /// <summary>
        /// The dictionary is the pipeline's own, so reads see whatever earlier steps left in it.
        /// </summary>
        private readonly IDictionary<string, object> _data;
        internal VictoryContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>True si la vérification vient du score.</summary>
        public bool FromScore
        {
            // These casts throw if the keys were not filled by Run with these types.
            get { return (bool)_data["fromScore"]; }
        }
        /// <summary>Loups encore en vie.</summary>
        public int WolvesAlive
        {
            get { return (int)_data["wolves"]; }
        }
        /// <summary>Non-loups encore en vie.</summary>
        public int OthersAlive
        {
            get { return (int)_data["others"]; }
        }
        /// <summary>True en réunion.</summary>
        public bool IsMeeting
        {
            get { return GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting; }
        }
        /// <summary>Score courant.</summary>
        public int Score
        {
            // GameManager.Instance must exist; unlike IsMeeting there is no null check here.
            get { return GameManager.Instance.Score; }
        }
        /// <summary>Écart au-delà duquel la partie est gagnée sur le score.</summary>
        public int MaxScore
        {
            get { return GameManager.Instance.MaxScore; }
        }
    }

    /// <summary>
    /// Règles de fin de partie posées par les mods.
    /// </summary>
    public static class VictoryRules
    {
        /// <summary>
        /// La méthode du jeu où la fin de partie est décidée.
        /// </summary>
        public const string Method = "GameManager.CheckForEndGame";
        private const string DecisionKey = "decision";
        /// <summary>
        /// Inscrit une étape avant la décision du jeu : un verdict autre que
        /// <c>NoOpinion</c> est retenu et annule la décision du jeu.
        /// </summary>
        public static void Decide(int priority, string owner, System.Func<VictoryContext, VictoryDecision> step)
        {
            // Steps run before the game's check; setting "cancel" stops the game's own decision,
            // so the first non-NoOpinion verdict in priority order is what Run returns unless a
            // later step overwrites it.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                delegate(IDictionary<string, object> data)
                {
                    VictoryDecision verdict = step(new VictoryContext(data));
                    if (verdict == VictoryDecision.NoOpinion)
                    {
                        return;
                    }
                    // The shared boxed value is reused instead of boxing again; the enum value is
                    // the index, so VictoryDecision must stay 0 to 3.
                    data[DecisionKey] = Boxed[(int)verdict];
                    data["cancel"] = HookPipeline.True;
                });
        }

        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            var data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[0],
                ["cancel"] = HookPipeline.False
            };
            HookPipeline.RunBefore(Method, data);
            // 0 means NoOpinion: no step decided and the game's own rule applies.
            return (int)data[DecisionKey];
        }

        // Valeurs en boîte partagées, indexées par VictoryDecision.
        private static readonly object[] Boxed = { 0, 1, 2, 3 };
    }
}
