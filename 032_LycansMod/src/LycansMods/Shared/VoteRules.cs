using System;
using System.Collections.Generic;
namespace LycansMods.Shared
{
    /// API du vote : étapes avant/après EndVote, sans patcher EndVote.
    public static class VoteRules
    {
        /// <summary>
        /// Hook key under which both Before and After steps are registered; the pipeline runs them
        /// around EndVote instead of patching it.
        /// </summary>
        public const string Method = "GameManager.EndVote";

        /// <summary>
        /// Each call wraps the same dictionary in a fresh VoteContext, so steps share state only
        /// through that data.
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

        /// data d'un EndVote pour pipelines en test : weights vide, cancel à faux.
        public static IDictionary<string, object> NewData()
        {
            // Tests get the same two keys a real EndVote supplies, so steps that read them do not
            // need a null check.
            return new Dictionary<string, object>
            {
                { "weights", new Dictionary<int, int>() },
                { "cancel", HookPipeline.False },
            };
        }
    }
}
