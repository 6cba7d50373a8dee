/*
 * Lets mods attach steps before or after the GameManager.EndVote hook through HookPipeline, each
 * with a priority and an owner. Each step sees the pipeline's data dictionary wrapped in a
 * VoteContext, and NewData builds that dictionary's starting contents.
 */
using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    // Steps hooked into GameManager.EndVote.
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            // The delegate registered here wraps whatever dictionary the pipeline passes in a new
            // VoteContext on every call, so steps share state only through that dictionary.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                (IDictionary<string, object> data) => step(new VoteContext(data)));
        }

        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After,
                (IDictionary<string, object> data) => step(new VoteContext(data)));
        }

        public static IDictionary<string, object> NewData()
        {
            // Sets a fresh, empty int-to-int map under "weights" and sets "cancel" to
            // HookPipeline.False. Because the map is new on each call, separate runs never share
            // weights.
            return new Dictionary<string, object>
            {
                { "weights", new Dictionary<int, int>() },
                { "cancel", HookPipeline.False }
            };
        }
    }
}
