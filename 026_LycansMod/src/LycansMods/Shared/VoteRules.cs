/*
 * Lets mods register prioritised steps that run before or after GameManager.EndVote through
 * HookPipeline. Each step gets the run's shared data dictionary wrapped in a VoteContext.
 */
namespace LycansMods.Shared
{
    /// <summary>
    /// Hooks around GameManager.EndVote(), run before or after it through the HookPipeline.
    ///
    /// Data keys created by <see cref="NewData"/>:
    ///   "weights"  : IDictionary&lt;int, int&gt;       vote option id -&gt; extra weight.
    ///   "cancel"   : bool (boxed)                 false until a step sets it.
    /// </summary>
    public static class VoteRules
    {
        /// <summary>
        /// Resolves to "GameManager.EndVote" and is the HookPipeline key for both phases.
        /// </summary>
        public const string Method = nameof(GameManager) + "." + nameof(GameManager.EndVote);

        public static void Before(int priority, string owner, System.Action<VoteContext> step)
            => HookPipeline.Register(Method, priority, owner, HookPhase.Before, d => step(new VoteContext(d)));

        public static void After(int priority, string owner, System.Action<VoteContext> step)
            => HookPipeline.Register(Method, priority, owner, HookPhase.After, d => step(new VoteContext(d)));

        /// <summary>
        /// Returns a new dictionary on every call, so weights added by one vote's steps don't carry
        /// over into the next.
        /// </summary>
        public static System.Collections.Generic.IDictionary<string, object> NewData()
        {
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["weights"] = new System.Collections.Generic.Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False,
            };
        }
    }
}
