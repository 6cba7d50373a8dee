/*
 * Registers steps for GameManager.EndVote in the shared hook pipeline, either before or after it,
 * and wraps the pipeline's data dictionary in a fresh VoteContext on each call. NewData builds the
 * dictionary those steps read.
 */
using System;

namespace LycansMods.Shared
{
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, delegate(System.Collections.Generic.IDictionary<string, object> data)
            {
                step(new VoteContext(data));
            });
        }

        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, delegate(System.Collections.Generic.IDictionary<string, object> data)
            {
                step(new VoteContext(data));
            });
        }

        /// <summary>
        /// Each call returns a new dictionary holding an empty int-to-int map under "weights" and
        /// HookPipeline.False under "cancel", so votes never share state.
        /// </summary>
        public static System.Collections.Generic.IDictionary<string, object> NewData()
        {
            return new System.Collections.Generic.Dictionary<string, object>
            {
                { "weights", new System.Collections.Generic.Dictionary<int, int>() },
                { "cancel", HookPipeline.False }
            };
        }
    }
}
