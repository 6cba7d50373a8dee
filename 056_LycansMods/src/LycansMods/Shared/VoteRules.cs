using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Contexte typé du vote : poids de chaque votant et joueur éliminé. Les étapes avant
    /// modulent les poids, celles après constatent le résultat.
    /// </summary>
    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;

        internal VoteContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>
        /// Keyed by PlayerId; only voters with an explicit weight appear, all others count as 1.
        /// </summary>
        private Dictionary<int, int> Weights { get { return (Dictionary<int, int>)_data["weights"]; } }

        /// <summary>Poids du vote d'un joueur dans cette délibération (défaut 1).</summary>
        public int GetWeight(PlayerController voter)
        {
            int weight;
            // Throws on a null voter or a voter without Ref; callers pass real players.
            return Weights.TryGetValue(voter.Ref.PlayerId, out weight) ? weight : 1;
        }

        public void SetWeight(PlayerController voter, int weight)
        {
            Weights[voter.Ref.PlayerId] = weight;
        }

        /// <summary>Le joueur éliminé par la délibération — null s'il n'y en a pas.</summary>
        public PlayerController Eliminated
        {
            get
            {
                object eliminated;
                // Absent until something writes "eliminated", so Before steps always see null.
                return _data.TryGetValue("eliminated", out eliminated)
                    ? (PlayerController)eliminated
                    : null;
            }
        }

        public bool Cancel
        {
            get { return HookPipeline.IsCancelled(_data); }
            set { _data["cancel"] = HookPipeline.Box(value); }
        }
    }

    /// <summary>
    /// Règles de vote : des étapes avant (poids) et après (constats) la délibération, par
    /// priorité.
    /// </summary>
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        /// <summary>
        /// Before steps run ahead of the vote count and may adjust weights or set Cancel.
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

        public static IDictionary<string, object> NewData()
        {
            // A fresh data set per vote, so weights never carry over between deliberations.
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False,
            };
        }
    }
}
