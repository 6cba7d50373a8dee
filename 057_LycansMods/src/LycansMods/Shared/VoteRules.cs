/*
 * Adds steps to the HookPipeline under the GameManager.EndVote method name and builds the starting
 * data for that pipeline.
 */
using System.Collections.Generic;

namespace LycansMods.Shared
{
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        /// <summary>
        /// Each step gets a new VoteContext wrapping the pipeline's data dictionary; priority and
        /// owner go straight to HookPipeline.Register.
        /// </summary>
        public static void Before(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new VoteContext(data)));
        }

        public static void After(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new VoteContext(data)));
        }

        /// <summary>
        /// Starting data: "weights" is an empty int-to-int dictionary and "cancel" starts at
        /// HookPipeline.False.
        /// </summary>
        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object>
            {
                { "weights", new Dictionary<int, int>() },
                { "cancel", HookPipeline.False }
            };
        }
    }
}
