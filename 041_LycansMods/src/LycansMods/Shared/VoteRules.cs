using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Portée exposée aux mods pendant la fin du vote.</summary>
    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;
        internal VoteContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>
        /// The weights map is created by NewData; a data dictionary made another way must include
        /// it.
        /// </summary>
        private Dictionary<int, int> Weights { get { return (Dictionary<int, int>)_data["weights"]; } }

        /// <summary>Poids d'un votant, 1 par défaut.</summary>
        public int GetWeight(PlayerController voter)
        {
            // Weights are keyed by PlayerId; a voter with no entry counts once.
            return Weights.TryGetValue(voter.Ref.PlayerId, out int weight) ? weight : 1;
        }

        /// <summary>Donne `weight` voix pour un votant (0 : son vote ne pèse plus).</summary>
        public void SetWeight(PlayerController voter, int weight) { Weights[voter.Ref.PlayerId] = weight; }

        /// <summary>Joueur éliminé par le vote, null si aucun.</summary>
        public PlayerController Eliminated { get { return _data.TryGetValue("eliminated", out object c) ? (PlayerController)c : null; } }

        /// <summary>Annulation de la suite de la chaîne.</summary>
        public bool Cancel
        {
            get { return HookPipeline.IsCancelled(_data); }
            // Box is used rather than a new boxed bool, matching how the pipeline stores its
            // flags.
            set { _data["cancel"] = HookPipeline.Box(value); }
        }
    }

    /// <summary>Chaîne d'étapes autour de GameManager.EndVote.</summary>
    public static class VoteRules
    {
        /// <summary>Méthode hookée.</summary>
        public const string Method = "GameManager.EndVote";

        /// <summary>Étape exécutée avant la fin du vote.</summary>
        public static void Before(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new VoteContext(data)));
        }

        /// <summary>Étape exécutée après la fin du vote.</summary>
        public static void After(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new VoteContext(data)));
        }

        /// <summary>Nouvelle portée de vote : poids vides, sans annulation.</summary>
        public static IDictionary<string, object> NewData()
        {
            // Each vote needs a fresh map so that weights from an earlier vote do not carry over.
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False,
            };
        }
    }
}
