/*
 * Lets mods stack end-of-game verdict steps on the HookPipeline entry for
 * GameManager.CheckForEndGame. Run builds a dictionary with the score flag, the alive counts, a
 * NoOpinion decision and a false cancel flag, then runs the Before steps over it. Each step
 * registered through Decide sees that dictionary through a VictoryContext. A step that returns a
 * verdict writes it under the decision key and sets cancel. Run reads the decision back as an int,
 * 0 when no step decided.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>Le verdict d'une étape de victoire du jeu.</summary>
    public enum VictoryDecision
    {
        /// <summary>Avis neutre, par défaut : le jeu tranche.</summary>
        NoOpinion = 0,

        /// <summary>La partie continue malgré les conditions remplies.</summary>
        Continue = 1,

        /// <summary>Le village l'emporte.</summary>
        Village = 2,

        /// <summary>Les loups l'emportent.</summary>
        Wolves = 3,
    }

    /// <summary>Donnée passée aux étapes <see cref="VictoryRules"/>.</summary>
    public sealed class VictoryContext
    {
        /// <summary>
        /// A reference to the pipeline's dictionary, read live by the properties. The keys
        /// "fromScore", "wolves" and "others" must exist, or the casts throw.
        /// </summary>
        private readonly IDictionary<string, object> _data;

        /// <summary>
        /// Internal, so contexts are built only by the wrappers here and always around a dictionary
        /// from Run.
        /// </summary>
        internal VictoryContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>Vrai quand l'évaluation part du score.</summary>
        public bool FromScore => (bool)_data["fromScore"];

        /// <summary>Loups encore vivants au moment de l'évaluation.</summary>
        public int WolvesAlive => (int)_data["wolves"];

        /// <summary>Autres joueurs encore vivants.</summary>
        public int OthersAlive => (int)_data["others"];

        /// <summary>Vrai quand la partie est en salle de réunion.</summary>
        public bool IsMeeting => GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting;

        /// <summary>Score courant de la partie.</summary>
        public int Score => GameManager.Instance.Score;

        /// <summary>Score maximal de la partie.</summary>
        public int MaxScore => GameManager.Instance.MaxScore;
    }

    /// <summary>Les décisions de fin de partie, empilées par mod.</summary>
    public static class VictoryRules
    {
        /// <summary>Méthode du jeu concernée, qu'un mod peut aussi passer en <see cref="HookPipeline"/> directement.</summary>
        public const string Method = "GameManager.CheckForEndGame";

        /// <summary>
        /// Shared by Decide, which writes the verdict, and Run, which reads it.
        /// </summary>
        private const string DecisionKey = "decision";

        /// <summary>
        /// Empile une étape de priorité <paramref name="priority"/> ; un verdict autre que
        /// <see cref="VictoryDecision.NoOpinion"/> est retenu et annule la suite.
        /// </summary>
        public static void Decide(int priority, string owner, System.Func<VictoryContext, VictoryDecision> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                // A fresh context per call wraps the same dictionary, so later steps see what
                // earlier ones wrote.
                VictoryDecision decision = step(new VictoryContext(data));
                // NoOpinion leaves both the decision and cancel untouched, so the next step still
                // gets its turn.
                if (decision == VictoryDecision.NoOpinion)
                {
                    return;
                }

                // The verdict is stored as a boxed int taken from Boxed by enum value, for example
                // Wolves 3 → Boxed[3]. That is what lets Run unbox it with an int cast.
                data[DecisionKey] = Boxed[(int)decision];
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>Exécute les étapes et rend le verdict en valeur de <see cref="VictoryDecision"/>, <see cref="VictoryDecision.NoOpinion"/> par défaut.</summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            // The key names here must match the ones VictoryContext reads. The decision starts at
            // NoOpinion, so Run returns 0 when no step speaks.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[(int)VictoryDecision.NoOpinion],
                ["cancel"] = HookPipeline.False,
            };
            HookPipeline.RunBefore(Method, data);
            // An unbox to int; it needs the entry to be a boxed int, which both writers here
            // provide.
            return (int)data[DecisionKey];
        }

        private static readonly object[] Boxed =
        {
            0,
            1,
            2,
            3,
        };
    }
}
