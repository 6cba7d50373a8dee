using System.Collections.Generic;
using LycansMods.Shared;

namespace LycansMods.Shared
{
    /// <summary>
    /// Steps run before or after the game ends a vote. NewData seeds the
    /// weights table and the cancel flag.
    /// </summary>
    public static class VoteRules
    {
        /// <summary>
        /// Key the pipeline files these steps under; every mod registering vote steps must use the
        /// same string.
        /// </summary>
        public const string Method = "GameManager.EndVote";

        public static void Before(int priority, string owner, System.Action<VoteContext> step) =>
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new VoteContext(data)));

        public static void After(int priority, string owner, System.Action<VoteContext> step) =>
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new VoteContext(data)));

        /// <summary>
        /// Each call returns fresh tables, so steps sharing one data object see each other's
        /// weights, but separate votes never do.
        /// </summary>
        public static IDictionary<string, object> NewData() => new Dictionary<string, object>
            { ["weights"] = new Dictionary<int, int>(), ["cancel"] = HookPipeline.False };
    }
}
