using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Décision d'un point de contrôle de l'issue. <see cref="Continue"/> maintient la
    /// partie en cours.
    /// </summary>
    public enum VictoryDecision
    {
        /// <summary>
        /// The values double as indices into Boxed and are read back as int by Run. They must stay
        /// 0 to 3 with no gaps.
        /// </summary>
        NoOpinion = 0,
        Continue = 1,
        Village = 2,
        Wolves = 3,
    }

    /// <summary>Point de décision porté par <c>GameManager.CheckForEndGame</c>.</summary>
    public sealed class VictoryContext
    {
        private readonly IDictionary<string, object> _data;

        internal VictoryContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>Vrai si le contrôle de fin de partie vient du score.</summary>
        public bool FromScore => (bool)_data["fromScore"];

        /// <summary>Joueurs vivants dont <c>IsWolf</c> vaut vrai.</summary>
        public int WolvesAlive => (int)_data["wolves"];

        /// <summary>Joueurs vivants dont <c>IsWolf</c> est faux.</summary>
        public int OthersAlive => (int)_data["others"];

        /// <summary>
        /// This is false while no game state exists yet.
        /// </summary>
        public bool IsMeeting => GameManager.State != null
            && GameManager.State.Current == GameState.EGameState.Meeting;

        /// <summary>Score actuel de la partie.</summary>
        public int Score => GameManager.Instance.Score;

        /// <summary>Score demandé au village pour gagner.</summary>
        public int MaxScore => GameManager.Instance.MaxScore;
    }

    /// <summary>
    /// Dépôt des points de contrôle de l'issue, enregistrés avant
    /// <c>GameManager.CheckForEndGame</c>.
    /// </summary>
    public static class VictoryRules
    {
        public const string Method = "GameManager.CheckForEndGame";

        private const string DecisionKey = "decision";

        /// <summary>
        /// These boxed values are reused so that each decision stores a shared object. Index them
        /// by the VictoryDecision value.
        /// </summary>
        private static readonly object[] Boxed =
        {
            (int)VictoryDecision.NoOpinion, (int)VictoryDecision.Continue,
            (int)VictoryDecision.Village, (int)VictoryDecision.Wolves
        };

        /// <param name="priority">Ordre d'application : le plus petit décide en premier.</param>
        public static void Decide(int priority, string owner, System.Func<VictoryContext, VictoryDecision> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                var decision = step(new VictoryContext(data));
                // NoOpinion leaves the data untouched, so the next step in priority order can
                // decide.
                if (decision == VictoryDecision.NoOpinion)
                    return;
                data[DecisionKey] = Boxed[(int)decision];
                // Any real decision also marks the run as cancelled.
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>
        /// Fait passer une fin de partie possible par les points de contrôle, et renvoie
        /// la décision retenue (valeur de <see cref="VictoryDecision"/>).
        /// </summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            // A run starts at NoOpinion and not cancelled, so it returns 0 if no step decides.
            var data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[0],
                ["cancel"] = HookPipeline.False,
            };
            HookPipeline.RunBefore(Method, data);
            // The result is an int, not the enum. Callers compare it against VictoryDecision
            // values.
            return (int)data[DecisionKey];
        }
    }
}
