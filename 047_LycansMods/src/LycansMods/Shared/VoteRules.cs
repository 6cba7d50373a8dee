using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Ce qu'un hook peut voir et changer pendant EndVote.</summary>
    public sealed class VoteContext
    {
        /// <summary>
        /// Holds the shared call table, so changes made by one step are visible to later steps.
        /// </summary>
        private readonly IDictionary<string, object> _data;

        internal VoteContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>
        /// The "weights" key must hold a Dictionary&lt;int, int&gt;, as NewData builds; keyed by
        /// PlayerId.
        /// </summary>
        private Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

        /// <summary>Poids du vote d'un joueur : 1 par défaut.</summary>
        public int GetWeight(PlayerController voter) =>
            Weights.TryGetValue(voter.Ref.PlayerId, out var weight) ? weight : 1;

        /// <summary>
        /// Nothing bounds the weight here; zero or negative values are stored as given.
        /// </summary>
        public void SetWeight(PlayerController voter, int weight) =>
            Weights[voter.Ref.PlayerId] = weight;

        /// <summary>Le joueur éliminé, ou null s'il n'y en a pas.</summary>
        public PlayerController Eliminated
        {
            // Null until the caller puts "eliminated" in the table.
            get => _data.TryGetValue("eliminated", out var value) ? (PlayerController)value : null;
        }

        /// <summary>Marque l'appel comme annulé.</summary>
        public bool Cancel
        {
            get => HookPipeline.IsCancelled(_data);
            set => _data["cancel"] = HookPipeline.Box(value);
        }
    }

    /// <summary>Étapes greffées autour de la fin du vote.</summary>
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        /// <summary>Avant le décompte : c'est là que des poids peuvent entrer dans le
        /// total.</summary>
        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                step(new VoteContext(data));
            });
        }

        /// <summary>Après le décompte.</summary>
        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data =>
            {
                step(new VoteContext(data));
            });
        }

        /// <summary>Données d'un hook d'origine — clés "weights" et "cancel". L'appelant
        /// lit "eliminated" sur la même table.</summary>
        public static IDictionary<string, object> NewData() => new Dictionary<string, object>
        {
            ["weights"] = new Dictionary<int, int>(),
            ["cancel"] = HookPipeline.False,
        };
    }
}
