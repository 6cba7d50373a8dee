/*
 * Lets mods decide the end of a game. Decide registers a Before hook on
 * GameManager.CheckForEndGame that wraps the shared data dictionary in a VictoryContext and calls
 * the mod's step. Run fills that dictionary with the score flag, the living counts, a NoOpinion
 * decision and cancel false. It then runs the Before hooks and returns the stored decision as an
 * int.
 */
using System.Collections;
using System.Collections.Generic;
using LycansMods.Shared;
using System;
using UnityEngine;
namespace LycansMods.Shared
{
    /// Ce que l'évaluation de fin de partie sait au moment où elle décide.
    public sealed class VictoryContext
    {
        private readonly IDictionary<string, object> _data;

        internal VictoryContext(IDictionary<string, object> data) { _data = data; }

        public bool FromScore { get { return (bool)_data["fromScore"]; } }
        /// <summary>
        /// The keys "wolves" and "others" must match the ones Run writes, and the values must be
        /// boxed ints or the cast throws.
        /// </summary>
        public int WolvesAlive { get { return (int)_data["wolves"]; } }
        public int OthersAlive { get { return (int)_data["others"]; } }
        public bool IsMeeting
        {
            // IsMeeting, Score and MaxScore read live GameManager state, not the data dictionary.
            get { return GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting; }
        }
        public int Score { get { return GameManager.Instance.Score; } }
        public int MaxScore { get { return GameManager.Instance.MaxScore; } }
    }

    /// Règles de fin de partie déclarées par les mods, passées avant GameManager.CheckForEndGame.
    public static class VictoryRules
    {
        public const string Method = "GameManager.CheckForEndGame";
        private const string DecisionKey = "decision";

        public static void Decide(int priority, string owner, Func<VictoryContext, VictoryDecision> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, delegate(IDictionary<string, object> data)
            {
                VictoryDecision decision = step(new VictoryContext(data));
                if (decision == VictoryDecision.NoOpinion) return;
                // Pre-boxed values are reused by index, e.g. Wolves (3) stores Boxed[3]; cancel is
                // set together with any real decision.
                data[DecisionKey] = Boxed[(int)decision];
                data["cancel"] = HookPipeline.True;
            });
        }

        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            var data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore, ["wolves"] = wolvesAlive, ["others"] = othersAlive,
                [DecisionKey] = Boxed[0], ["cancel"] = HookPipeline.False
            };
            HookPipeline.RunBefore(Method, data);
            // Stays 0 (NoOpinion) when no step answered, e.g. a single step returning Village
            // makes this 2.
            return (int)data[DecisionKey];
        }

        private static readonly object[] Boxed = { 0, 1, 2, 3 };
    }
}
