using System;
using System.Collections.Generic;

namespace LycansMods.Shared {
    /// <summary>Valeurs renvoyées par les étapes de <see cref="VictoryRules"/>.</summary>
    public enum VictoryDecision {
        /// <summary>
        /// NoOpinion must stay 0; Boxed is indexed by the enum value and Run starts from it.
        /// </summary>
        NoOpinion,
        Continue,
        Village,
        Wolves
    }

    /// <summary>Contexte commun aux étapes de décision « qui a gagné ? ».</summary>
    public sealed class VictoryContext {
        readonly IDictionary<string, object> _data;
        internal VictoryContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>
        /// These casts assume the keys set by Run. A context built from other data throws here.
        /// </summary>
        public bool FromScore => (bool)_data["fromScore"];
        public int WolvesAlive => (int)_data["wolves"];
        public int OthersAlive => (int)_data["others"];
        public bool IsMeeting => GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting;
        public int Score => GameManager.Instance.Score;
        public int MaxScore => GameManager.Instance.MaxScore;
    }

    /// <summary>
    /// Étapes de décision de fin de partie sur GameManager.CheckForEndGame : une étape qui se
    /// prononce fixe la décision et annule la vérification d'origine.
    /// </summary>
    public static class VictoryRules {
        public const string Method = "GameManager.CheckForEndGame";

        const string DecisionKey = "decision";
        /// <summary>
        /// Boxed values are reused so no step boxes a new object, and they are indexed by
        /// VictoryDecision's value. They must grow if the enum does.
        /// </summary>
        static readonly object[] Boxed = { 0, 1, 2, 3 };

        /// <summary>Étape de décision ; renvoyer NoOpinion laisse la suite trancher.</summary>
        public static void Decide(int priority, string owner, Func<VictoryContext, VictoryDecision> step) {
            // Steps run in the pipeline's priority order. Later steps still run and may overwrite
            // the decision of an earlier one.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => {
                var decision = step(new VictoryContext(data));
                if (decision == VictoryDecision.NoOpinion) return;
                data[DecisionKey] = Boxed[(int)decision];
                // Any verdict, Continue included, cancels the game's own check.
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>Décision des joueurs vivants ; <see cref="VictoryDecision.NoOpinion"/> si rien ne tranche.</summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive) {
            var data = new Dictionary<string, object> {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                ["decision"] = Boxed[(int)VictoryDecision.NoOpinion],
                ["cancel"] = HookPipeline.False
            };
            HookPipeline.RunBefore(Method, data);
            // A value of 0 (NoOpinion) means no step ruled, so the caller keeps its default
            // behaviour.
            return (int)data["decision"];
        }
    }
}
