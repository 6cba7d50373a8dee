using System.Collections.Generic;

namespace LycansMods.Shared {
    /// <summary>Contexte d'un vote dont le décompte peut être modifié (poids, issue, annulation).</summary>
    public sealed class VoteContext {
        readonly IDictionary<string, object> _data;
        internal VoteContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>
        /// Keyed by PlayerId. A voter missing from the map weighs 1.
        /// </summary>
        Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

        /// <summary>Poids du vote d'un joueur ; 1 normalement.</summary>
        public int GetWeight(PlayerController voter) => Weights.TryGetValue(voter.Ref.PlayerId, out var w) ? w : 1;

        /// <summary>
        /// The last writer wins, so among Before steps the highest effective priority decides a
        /// player's weight.
        /// </summary>
        public void SetWeight(PlayerController voter, int weight) { Weights[voter.Ref.PlayerId] = weight; }

        /// <summary>Joueur éliminé par le vote, ou null.</summary>
        public PlayerController Eliminated
            => _data.TryGetValue("eliminated", out var e) ? (PlayerController)e : null;

        /// <summary>Annule l'élimination.</summary>
        public bool Cancel { get => HookPipeline.IsCancelled(_data); set => _data["cancel"] = HookPipeline.Box(value); }
    }

    /// <summary>
    /// Étapes avant et après GameManager.EndVote ; avant le décompte, un mod peut changer le
    /// poids de chaque vote.
    /// </summary>
    public static class VoteRules {
        public const string Method = "GameManager.EndVote";

        /// <summary>
        /// Before steps see the empty weight map and may change weights before counting.
        /// </summary>
        public static void Before(int priority, string owner, System.Action<VoteContext> step)
            => HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                data => step(new VoteContext(data)));

        public static void After(int priority, string owner, System.Action<VoteContext> step)
            => HookPipeline.Register(Method, priority, owner, HookPhase.After,
                data => step(new VoteContext(data)));

        /// <summary>
        /// Fresh data for each vote: the weights start empty (everyone weighs 1) and nothing is
        /// cancelled.
        /// </summary>
        public static IDictionary<string, object> NewData() => new Dictionary<string, object> {
            ["weights"] = new Dictionary<int, int>(),
            ["cancel"] = HookPipeline.False
        };
    }
}
