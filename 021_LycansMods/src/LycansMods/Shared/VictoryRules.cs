namespace LycansMods.Shared
{
    /// <summary>Décision de victoire rendue par un mod.</summary>
    public enum VictoryDecision
    {
        /// <summary>Le mod n'a pas d'opinion. Les étapes suivantes décident.</summary>
        NoOpinion,

        /// <summary>Déclaration explicite : la partie continue.</summary>
        Continue,

        /// <summary>Le village gagne.</summary>
        Village,

        /// <summary>Les loups gagnent.</summary>
        Wolves
    }

    /// <summary>Contexte d'une décision de victoire.</summary>
    public sealed class VictoryContext
    {
        /// <summary>
        /// The keys fromScore, wolves and others are always set by Run; reading them elsewhere
        /// throws if absent.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<string, object> _data;

        internal VictoryContext(System.Collections.Generic.IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>Vrai quand la fin de partie est déclenchée par le score.</summary>
        public bool FromScore
        {
            get { return (bool)_data["fromScore"]; }
        }

        /// <summary>Joueurs-loups encore en vie.</summary>
        public int WolvesAlive
        {
            get { return (int)_data["wolves"]; }
        }

        /// <summary>Autres joueurs encore en vie.</summary>
        public int OthersAlive
        {
            get { return (int)_data["others"]; }
        }

        /// <summary>Vrai pendant un meeting.</summary>
        public bool IsMeeting
        {
            get { return GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting; }
        }

        /// <summary>Score de récoltes du village.</summary>
        public int Score
        {
            get { return GameManager.Instance.Score; }
        }

        /// <summary>Score visé par le village.</summary>
        public int MaxScore
        {
            get { return GameManager.Instance.MaxScore; }
        }
    }

    /// <summary>Décision de victoire en étapes ordonnées, partagées entre les mods.</summary>
    public static class VictoryRules
    {
        /// <summary>Méthode du jeu qui clôt la partie.</summary>
        public const string Method = "GameManager.CheckForEndGame";

        /// <summary>
        /// Reused boxed values so each decision avoids a new allocation; index equals the
        /// VictoryDecision value.
        /// </summary>
        private static readonly object[] Boxed = { 0, 1, 2, 3 };

        private const string DecisionKey = "decision";

        /// <summary>
        /// Ajoute une étape de décision, placée par <paramref name="priority"/> dans
        /// l'ordre d'exécution commun à tous les mods.
        /// </summary>
        public static void Decide(int priority, string owner, System.Func<VictoryContext, VictoryDecision> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                delegate (System.Collections.Generic.IDictionary<string, object> data)
                {
                    VictoryDecision decision = step(new VictoryContext(data));
                    if (decision == VictoryDecision.NoOpinion)
                    {
                        return;
                    }

                    // Later steps still run and can overwrite this decision; the last step that
                    // gives an opinion wins.
                    data[DecisionKey] = Boxed[(int)decision];
                    data["cancel"] = HookPipeline.True;
                });
        }

        /// <summary>
        /// Exécute les étapes et retourne la décision prise (valeur de
        /// <see cref="VictoryDecision"/>).
        /// </summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            var data = new System.Collections.Generic.Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[(int)VictoryDecision.NoOpinion],
                ["cancel"] = HookPipeline.False
            };
            HookPipeline.RunBefore(Method, data);
            // Returns the enum value as an int; 0 means no step gave an opinion.
            return (int)data[DecisionKey];
        }
    }
}
