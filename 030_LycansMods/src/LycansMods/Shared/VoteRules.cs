using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Vote en cours. Même principe que <see cref="MovementContext"/>.</summary>
    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;

        internal VoteContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>
        /// Weights are keyed by PlayerId. This cast throws if the data was not built with NewData.
        /// </summary>
        private Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

        /// <summary>Poids du vote, 1 par défaut.</summary>
        public int GetWeight(PlayerController voter) =>
            Weights.TryGetValue(voter.Ref.PlayerId, out var weight) ? weight : 1;

        public void SetWeight(PlayerController voter, int weight) =>
            Weights[voter.Ref.PlayerId] = weight;

        /// <summary>
        /// Joueur éliminé au terme du décompte, ou <c>null</c> s'il n'est pas renseigné.
        /// </summary>
        public PlayerController Eliminated =>
            _data.TryGetValue("eliminated", out var eliminated) ? (PlayerController)eliminated : null;

        public bool Cancel
        {
            get => HookPipeline.IsCancelled(_data);
            set => _data["cancel"] = HookPipeline.Box(value);
        }
    }

    /// <summary>
    /// Points d'extension de <c>GameManager.EndVote</c>.
    /// </summary>
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        /// <summary>
        /// Avant que <c>EndVote</c> ne décide de l'éliminé.
        /// </summary>
        public static void Before(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new VoteContext(data)));
        }

        /// <summary>
        /// Après l'exécution de <c>EndVote</c>.
        /// </summary>
        public static void After(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new VoteContext(data)));
        }

        /// <summary>Données d'une exécution, clé de poids garnie d'office.</summary>
        public static IDictionary<string, object> NewData() => new Dictionary<string, object>
        {
            ["weights"] = new Dictionary<int, int>(),
            ["cancel"] = HookPipeline.False,
        };
    }
}
