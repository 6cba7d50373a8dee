using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Consensus sur GameManager.CheckForEndGame — la fin de partie sans la
    /// recoder. Un mod donne son avis AVANT le code de l'origine :
    /// <c>Village</c> / <c>Wolves</c> coupe (victoire imposée), <c>Continue</c>
    /// force la partie à continuer, <c>NoOpinion</c> laisse l'origine trancher.
    /// </summary>
    public static class VictoryRules
    {
        public const string Method = "GameManager.CheckForEndGame";
        private const string DecisionKey = "decision";

        public static void Decide(int priority, string owner, System.Func<VictoryContext, VictoryDecision> step)
        {
            // Before phase: steps run ahead of the game's own end-game check.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                var d = step(new VictoryContext(data));
                // NoOpinion leaves both the decision and cancel as they were, so a later step can
                // still decide.
                if (d == VictoryDecision.NoOpinion) return;
                // Boxed is indexed by the enum value, so its order must match VictoryDecision
                // (0..3).
                data[DecisionKey] = Boxed[(int)d];
                // Cancel skips the game's own check; the decision stays for Run to read.
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>L'avis retenu pour ce cycle (NoOpinion = tout le monde s'en
        /// remet à l'origine).</summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            var dict = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[(int)VictoryDecision.NoOpinion],
                ["cancel"] = HookPipeline.False,
            };
            HookPipeline.RunBefore(Method, dict);
            // Returned as int; 0 means NoOpinion, letting the caller run the original logic.
            return (int)dict[DecisionKey];
        }

        private static readonly object[] Boxed =
        {
            VictoryDecision.NoOpinion, VictoryDecision.Continue,
            VictoryDecision.Village, VictoryDecision.Wolves,
        };
    }

    public sealed class VictoryContext
    {
        private readonly IDictionary<string, object> _data;
        internal VictoryContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>true : fin déclenchée par le score.</summary>
        public bool FromScore => (bool)_data["fromScore"];
        public int WolvesAlive => (int)_data["wolves"];
        public int OthersAlive => (int)_data["others"];
        /// <summary>
        /// State may be null before the game manager exists; that reads as not in a meeting.
        /// </summary>
        public bool IsMeeting => GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting;
        public int Score => GameManager.Instance.Score;
        public int MaxScore => GameManager.Instance.MaxScore;
    }
}
