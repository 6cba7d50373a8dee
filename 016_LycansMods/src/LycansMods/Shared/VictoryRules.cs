using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Décision de fin de partie d'un mod, branchée sur <c>GameManager.CheckForEndGame</c>.
    /// </summary>
    public static class VictoryRules
    {
        public const string Method = "GameManager.CheckForEndGame";

        private const string DecisionKey = "decision";

        /// <summary>
        /// A step returning NoOpinion leaves the data untouched; any other decision is stored and
        /// marks the call cancelled.
        /// </summary>
        public static void Decide(int priority, string owner, Func<VictoryContext, VictoryDecision> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, delegate (IDictionary<string, object> data)
            {
                VictoryDecision d = step(new VictoryContext(data));
                if (d == VictoryDecision.NoOpinion) return; // on ne coupe rien : le reste de la chaîne
                                                            // et la décision d'origine du jeu tombent tels quels

                data[DecisionKey] = Boxed[(int)d];
                // Cancel tells the pipeline the game's own end-game check should not run.
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>Fait passer la chaîne de décisions et rend la décision retenue.</summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            var data = new Dictionary<string, object>
            {
                { "fromScore", fromScore },
                { "wolves", wolvesAlive },
                { "others", othersAlive },
                { DecisionKey, Boxed[0] },
                { "cancel", HookPipeline.False },
            };
            HookPipeline.RunBefore(Method, data);
            // Starts at 0 (NoOpinion), so this returns 0 when no step decided; values map to
            // VictoryDecision.
            return (int)data[DecisionKey];
        }

        /// <summary>
        /// Boxed once so writes reuse the same objects; the index is the VictoryDecision value, so
        /// only 0 to 3 are valid.
        /// </summary>
        private static readonly object[] Boxed =
        {
            0,
            1,
            2,
            3,
        };
    }

    /// <summary>Vue typée d'une décision de fin de partie, par-dessus les données brutes de la chaîne.</summary>
    public sealed class VictoryContext
    {
        private readonly IDictionary<string, object> _data;

        internal VictoryContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>Vraie si l'appel vient du score.</summary>
        public bool FromScore
        {
            // Keys and types must match those written by Run; a missing key throws, a wrong type
            // fails the cast.
            get { return (bool)_data["fromScore"]; }
        }

        /// <summary>Loups vivants.</summary>
        public int WolvesAlive
        {
            get { return (int)_data["wolves"]; }
        }

        /// <summary>Joueurs encore en vie hors loups.</summary>
        public int OthersAlive
        {
            get { return (int)_data["others"]; }
        }

        /// <summary>Vraie pendant une réunion.</summary>
        public bool IsMeeting
        {
            // False when no game state exists yet.
            get { return GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting; }
        }

        /// <summary>Le score du jeu lui-même.</summary>
        public int Score
        {
            get { return GameManager.Instance.Score; }
        }

        /// <summary>Le maximum du jeu lui-même.</summary>
        public int MaxScore
        {
            get { return GameManager.Instance.MaxScore; }
        }
    }
}
