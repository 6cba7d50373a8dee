using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Vote rules as middleware. GameManager.EndVote collects votes, then
    /// decides the next night. A rule reads the context, adjusts weights,
    /// stages a forced night, or cancels the normal vote entirely.
    /// </summary>
    public static class VoteRules
    {
        /// <summary>
        /// Hooks of every mod are keyed by this method name, so rules from separate mods run in one
        /// chain ordered by priority.
        /// </summary>
        public const string Method = "GameManager.EndVote";

        /// <summary>
        /// Runs before the vote is resolved; each call wraps the shared data bag in a fresh
        /// VoteContext, so a rule keeps no state between rounds.
        /// </summary>
        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                data => step(new VoteContext(data)));
        }

        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After,
                data => step(new VoteContext(data)));
        }

        /// <summary>Fresh data bag a rule mutates inside the chain.</summary>
        public static IDictionary<string, object> NewData()
        {
            // The chain expects both keys present: weights start empty and cancel starts as the
            // pipeline's false value.
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False,
            };
        }
    }
}
