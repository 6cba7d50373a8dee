using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Décision d'une étape sur la fin de partie.</summary>
    public enum VictoryDecision
    {
        /// <summary>Aucun avis : l'étape suivante de la chaîne décide.</summary>
        NoOpinion,
        /// <summary>La partie continue.</summary>
        Continue,
        /// <summary>Victoire des villageois.</summary>
        Village,
        /// <summary>Victoire des loups.</summary>
        Wolves,
    }

    /// <summary>État exposé aux étapes de la règle de victoire.</summary>
    public sealed class VictoryContext
    {
        /// <summary>
        /// The dictionary is shared with the hook chain; the keys read here must match the ones Run
        /// fills in.
        /// </summary>
        private readonly IDictionary<string, object> _data;
        internal VictoryContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>Vrai si la vérification vient du score.</summary>
        public bool FromScore { get { return (bool)_data["fromScore"]; } }

        /// <summary>Loups actuellement vivants.</summary>
        public int WolvesAlive { get { return (int)_data["wolves"]; } }

        /// <summary>Non-loups actuellement vivants.</summary>
        public int OthersAlive { get { return (int)_data["others"]; } }

        /// <summary>Vrai pendant le rassemblement pour le vote.</summary>
        public bool IsMeeting { get { return GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting; } }

        /// <summary>Score de la manche en cours.</summary>
        public int Score { get { return GameManager.Instance.Score; } }

        /// <summary>Score qui finit la manche.</summary>
        public int MaxScore { get { return GameManager.Instance.MaxScore; } }
    }

    /// <summary>
    /// La règle de victoire de GameManager.CheckForEndGame, comme une chaîne
    /// d'étapes enregistrées par les mods.
    /// </summary>
    public static class VictoryRules
    {
        /// <summary>Fonction écoutée par les mods.</summary>
        public const string Method = "GameManager.CheckForEndGame";

        // Valeurs préboxées, partagées par chaque appel.
        private static readonly object[] Boxed = { VictoryDecision.NoOpinion, VictoryDecision.Continue, VictoryDecision.Village, VictoryDecision.Wolves };

        /// <summary>
        /// Decide writes this key and Run reads it; the two must agree.
        /// </summary>
        private const string DecisionKey = "decision";

        /// <summary>
        /// Ajoute une étape. Au premier avis, la décision est posée et la
        /// suite de la chaîne est annulée.
        /// </summary>
        public static void Decide(int priority, string owner, System.Func<VictoryContext, VictoryDecision> step)
        {
            // Registered as a Before step, so it runs before the hooked method and can cancel it.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                VictoryDecision decision = step(new VictoryContext(data));
                // With no opinion, the decision and cancel flag stay untouched and the next step
                // decides.
                if (decision == VictoryDecision.NoOpinion) return;
                // Boxed is indexed by the enum value, so its order must follow VictoryDecision.
                data[DecisionKey] = Boxed[(int)decision];
                // Setting cancel stops the later steps, so the first step with an opinion wins.
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>Décision de la chaîne, <see cref="VictoryDecision.NoOpinion"/> sans avis.</summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            // Every key that VictoryContext reads is filled here; a missing one would make its
            // getter throw.
            var data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[(int)VictoryDecision.NoOpinion],
                ["cancel"] = HookPipeline.False,
            };
            HookPipeline.RunBefore(Method, data);
            // Returns the raw enum value as an int: 0 means no step gave an opinion.
            return (int)data[DecisionKey];
        }
    }
}
