/*
 * Lets mods decide the end-of-game outcome through before-phase steps on the game's end-game
 * check. The steps run through the shared hook pipeline over a dictionary holding the alive counts
 * and the score flag.
 */
using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Règles de fin de partie : un mod peut décider de l'issue avant le jeu.</summary>
    public static class VictoryRules
    {
        public const string Method = "GameManager.CheckForEndGame";
        private const string DecisionKey = "decision";

        public static void Decide(int priority, string owner, Func<VictoryContext, VictoryDecision> step)
        {
            // A step that returns NoOpinion changes nothing. Any other decision is stored as a
            // boxed int and the cancel flag is set.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, (IDictionary<string, object> data) =>
            {
                VictoryDecision decision = step(new VictoryContext(data));
                if (decision == VictoryDecision.NoOpinion) return;
                data[DecisionKey] = Boxed[(int)decision];
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>
        /// Decision starts at 0 and cancel starts false, so Run returns 0 unless a step stores
        /// another value.
        /// </summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            var data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[0],
                ["cancel"] = HookPipeline.False,
            };
            HookPipeline.RunBefore(Method, data);
            return (int)data[DecisionKey];
        }

        /// <summary>
        /// Pre-boxed values are reused for every decision. Decide indexes this array by the enum's
        /// integer value, which must lie between 0 and 3.
        /// </summary>
        private static readonly object[] Boxed = { 0, 1, 2, 3 };
    }
}
