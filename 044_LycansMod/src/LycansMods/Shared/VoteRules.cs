/*
 * Exposes the data of an ending vote to mods. Steps registered before or after the game's vote end
 * each receive a VoteContext over the same shared dictionary, which holds per-voter weights, the
 * eliminated player and the cancel flag. NewData builds the starting dictionary.
 */
using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Vue d'un vote en cours : poids des votants, éliminé, annulation.</summary>
    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;

        internal VoteContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        private Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

        /// <summary>
        /// Weights are keyed by the voter's PlayerId, and a voter without an entry counts with
        /// weight 1.
        /// </summary>
        public int GetWeight(PlayerController voter) =>
            Weights.TryGetValue(voter.Ref.PlayerId, out int weight) ? weight : 1;

        public void SetWeight(PlayerController voter, int weight)
        {
            Weights[voter.Ref.PlayerId] = weight;
        }

        /// <summary>
        /// Returns null until a player is stored under "eliminated", and NewData does not add that
        /// key.
        /// </summary>
        public PlayerController Eliminated =>
            _data.TryGetValue("eliminated", out object eliminated) ? (PlayerController)eliminated : null;

        /// <summary>
        /// Reads and writes the shared cancel entry through HookPipeline, so a value set by one
        /// step can be read by the steps after it.
        /// </summary>
        public bool Cancel
        {
            get => HookPipeline.IsCancelled(_data);
            set => _data["cancel"] = HookPipeline.Box(value);
        }
    }

    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            // Each call wraps the same dictionary in a fresh context, so weights set by one step
            // are visible to the next.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                (IDictionary<string, object> data) => step(new VoteContext(data)));
        }

        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After,
                (IDictionary<string, object> data) => step(new VoteContext(data)));
        }

        public static IDictionary<string, object> NewData() =>
            new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False,
            };
    }
}
