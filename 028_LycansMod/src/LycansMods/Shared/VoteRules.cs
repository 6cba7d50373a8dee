using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Crochets du vote du village (GameManager.EndVote), en Before et en After.
    /// </summary>
    public static class VoteRules
    {
        /// <summary>
        /// Key under which both phases register with HookPipeline; Before and After steps share it.
        /// </summary>
        public const string Method = "GameManager.EndVote";

        /// <summary>
        /// Registers a step that runs in the Before phase at the given priority; the raw data is
        /// wrapped in a new VoteContext on each call.
        /// </summary>
        public static void Before(
            int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(
                Method, priority, owner, HookPhase.Before,
                d => step(new VoteContext(d)));
        }

        public static void After(
            int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(
                Method, priority, owner, HookPhase.After,
                d => step(new VoteContext(d)));
        }

        /// <summary>
        /// Données canoniques d'un vote : poids par joueur et annulation.
        /// </summary>
        public static IDictionary<string, object> NewData()
        {
            // A fresh dictionary on each call, so callers never share weights or the cancel flag.
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False
            };
        }
    }
}
