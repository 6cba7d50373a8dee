using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Vote-flow hook facade backed by <see cref="HookPipeline"/>.
    /// Modules express vote policy here without subscribing to concrete effects.
    /// </summary>
    public static class VoteRules
    {
        /// <summary>Method dispatch key for the hook pipeline.</summary>
        public const string Method = "GameManager.EndVote";

        /// <summary>
        /// Registers a step that runs before the vote ends. The step may mutate
        /// <see cref="VoteContext"/>.
        /// </summary>
        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            // Each call wraps the raw pipeline data in a fresh VoteContext, so a step keeps no
            // state between calls and sees whatever earlier steps wrote into the shared data.
            HookPipeline.Register(
                Method,
                priority,
                owner,
                HookPhase.Before,
                data => step(new VoteContext(data)));
        }

        /// <summary>
        /// Registers a step that runs after the vote ends.
        /// </summary>
        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            // Same wrapping as Before; only the phase differs, so priority and owner follow the
            // same rules in both phases.
            HookPipeline.Register(
                Method,
                priority,
                owner,
                HookPhase.After,
                data => step(new VoteContext(data)));
        }

        /// <summary>
        /// Mutable vote data contract: a <c>weights</c> dictionary and a
        /// <c>cancel</c> bool. New data starts with independent sub-objects.
        /// </summary>
        public static IDictionary<string, object> NewData()
        {
            // A new dictionary per call keeps one vote's weights from leaking into another's;
            // sharing one instance would carry weights across votes.
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False,
            };
        }
    }
}
