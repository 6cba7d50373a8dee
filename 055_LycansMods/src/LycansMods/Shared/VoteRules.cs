using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Le vote : le dépouillement du bûcher (GameManager.EndVote).
    /// <c>Before</c> : les poids, le compte par bulletin (défaut 1).
    /// <c>After</c> : après le dépouillement, avec l'élu.
    /// </summary>
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            // Before runs ahead of the count, where steps may change the weights.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new VoteContext(data)));
        }

        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            // After runs once the count is done; only then can Eliminated be set.
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new VoteContext(data)));
        }

        /// <summary>Données du hook : poids vides (défaut 1), pas d'annulation.</summary>
        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False,
            };
        }
    }

    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;
        internal VoteContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>
        /// Keyed by PlayerId; a voter with no entry counts 1.
        /// </summary>
        private Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

        /// <summary>Le poids d'un bulletin (défaut 1).</summary>
        public int GetWeight(PlayerController voter) =>
            Weights.TryGetValue(voter.Ref.PlayerId, out var w) ? w : 1;

        /// <summary>
        /// Any int is stored as given, with no range check.
        /// </summary>
        public void SetWeight(PlayerController voter, int weight) => Weights[voter.Ref.PlayerId] = weight;

        /// <summary>L'élu du dépouillement — null s'il n'est pas dans les données.</summary>
        public PlayerController Eliminated =>
            _data.TryGetValue("eliminated", out var v) ? (PlayerController)v : null;

        /// <summary>
        /// Cancel is stored through HookPipeline.Box.
        /// </summary>
        public bool Cancel { get => HookPipeline.IsCancelled(_data); set => _data["cancel"] = HookPipeline.Box(value); }
    }
}
