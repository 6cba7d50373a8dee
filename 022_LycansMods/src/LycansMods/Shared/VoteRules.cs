/*
 * Lets mods hook steps before and after GameManager.EndVote through HookPipeline, each seeing the
 * shared data dictionary through a new VoteContext. NewData builds that dictionary with an empty
 * weight map keyed by PlayerId and cancel false, so every step of one vote reads and writes the
 * same weights.
 */
using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>État vu par une étape de la fin du vote : poids des votants,
    /// joueur éliminé et annulation.</summary>
    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;

        internal VoteContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        private Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

        /// <summary>Poids du vote de ce joueur : 1 par défaut.</summary>
        public int GetWeight(PlayerController voter)
        {
            // Voters with no entry count 1; if a step sets one voter to 2, that vote counts double
            // while all others stay at 1.
            return Weights.TryGetValue(voter.Ref.PlayerId, out int weight) ? weight : 1;
        }

        public void SetWeight(PlayerController voter, int weight)
        {
            Weights[voter.Ref.PlayerId] = weight;
        }

        /// <summary>
        /// Null when the data has no "eliminated" entry; a value of another type there makes the
        /// cast throw.
        /// </summary>
        public PlayerController Eliminated =>
            _data.TryGetValue("eliminated", out object eliminated) ? (PlayerController)eliminated : null;

        public bool Cancel
        {
            get => HookPipeline.IsCancelled(_data);
            set => _data["cancel"] = HookPipeline.Box(value);
        }
    }

    /// <summary>Étapes branchées avant et après la fin du vote du jeu.</summary>
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                (IDictionary<string, object> data) => step(new VoteContext(data)));
        }

        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After,
                (IDictionary<string, object> data) => step(new VoteContext(data)));
        }

        /// <summary>
        /// Each vote's data must come from here, since Weights casts "weights" unchecked and throws
        /// if it is missing.
        /// </summary>
        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False,
            };
        }
    }
}
