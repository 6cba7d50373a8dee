/*
 * Wraps the shared dictionary passed through the GameManager.EndVote hook. Before and after steps
 * use it to read and change vote weights, see the elimination and set the cancel flag. NewData
 * builds the dictionary that each run starts from.
 */
using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Comportement du vote. <c>GameManager.EndVote</c> (before) reçoit
    /// data = { weights : Dictionary&lt;playerId,int&gt;, eliminated : PlayerController,
    /// cancel : bool }. Le vote de chacun vaut <c>weights[playerId]</c> — 1 par défaut ;
    /// <c>eliminated</c> reçoit la joueuse éliminée.
    /// </summary>
    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;

        internal VoteContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>
        /// Weights are keyed by the voter's PlayerId. A voter without an entry counts as weight 1
        /// in GetWeight.
        /// </summary>
        private Dictionary<int, int> Weights { get { return (Dictionary<int, int>)_data["weights"]; } }

        public int GetWeight(PlayerController voter)
        {
            int weight;
            return Weights.TryGetValue(voter.Ref.PlayerId, out weight) ? weight : 1;
        }

        public void SetWeight(PlayerController voter, int weight)
        {
            // A write replaces any earlier weight for the same player, so the last step to set it
            // wins.
            Weights[voter.Ref.PlayerId] = weight;
        }

        public PlayerController Eliminated
        {
            get
            {
                object value;
                // Returns null when no eliminated entry is present, as in the data built by
                // NewData.
                return _data.TryGetValue("eliminated", out value) ? (PlayerController)value : null;
            }
        }

        public bool Cancel
        {
            get { return HookPipeline.IsCancelled(_data); }
            set { _data["cancel"] = HookPipeline.Box(value); }
        }
    }

    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new VoteContext(data)));
        }

        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new VoteContext(data)));
        }

        public static IDictionary<string, object> NewData()
        {
            // Starts with an empty weight table and cancel set to false; no eliminated key is
            // added here.
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False
            };
        }
    }
}
