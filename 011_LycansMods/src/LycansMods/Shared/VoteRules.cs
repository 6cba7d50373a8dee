/*
 * Gives mods Before and After steps around GameManager.EndVote, stacked on the HookPipeline.
 * NewData creates the shared dictionary with an empty weight map and a false cancel flag. Every
 * step gets a VoteContext over that same dictionary, so a weight set by one step is seen by later
 * steps and by whatever reads the data afterwards. Eliminated reads an "eliminated" entry that
 * NewData does not create, so it is null until something stores one.
 */
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Donnée d'un vote en cours, passée aux étapes.</summary>
    public sealed class VoteContext
    {
        /// <summary>
        /// The pipeline's dictionary, held by reference; changes made through this context write
        /// straight into it.
        /// </summary>
        private readonly IDictionary<string, object> _data;

        internal VoteContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>
        /// Throws if the data has no "weights" entry, so the data must come from NewData or hold
        /// the same key.
        /// </summary>
        private Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

        /// <summary>Poids du voteur, 1 par défaut.</summary>
        public int GetWeight(PlayerController voter)
        {
            // Keyed by PlayerId. A voter with no entry counts 1; after SetWeight(voter, 3) they
            // count 3.
            return Weights.TryGetValue(voter.Ref.PlayerId, out int weight) ? weight : 1;
        }

        /// <summary>Impose le poids du voteur pour ce vote.</summary>
        public void SetWeight(PlayerController voter, int weight)
        {
            // Overwrites any earlier value, so the last step to set a voter's weight wins.
            Weights[voter.Ref.PlayerId] = weight;
        }

        /// <summary>Joueur à éliminer, <c>null</c> s'il n'y en a pas.</summary>
        public PlayerController Eliminated
        {
            // A missing key gives null. A present value must be a PlayerController, or the cast
            // throws.
            get { return _data.TryGetValue("eliminated", out object value) ? (PlayerController)value : null; }
        }

        /// <summary>Passé à vrai, la suite du vote est annulée.</summary>
        public bool Cancel
        {
            // Cancel reads and writes the shared "cancel" entry through HookPipeline's helpers, so
            // it stays in the same form as the False that NewData stores.
            get { return HookPipeline.IsCancelled(_data); }
            set { _data["cancel"] = HookPipeline.Box(value); }
        }
    }

    /// <summary>Les étapes autour de <c>GameManager.EndVote</c>, empilées par mod.</summary>
    public static class VoteRules
    {
        /// <summary>Méthode du jeu concernée, qu'un mod peut aussi passer en <see cref="HookPipeline"/> directement.</summary>
        public const string Method = "GameManager.EndVote";

        /// <summary>Empile une étape avant le décompte de <c>GameManager.EndVote</c>.</summary>
        public static void Before(int priority, string owner, System.Action<VoteContext> step)
        {
            // Each call wraps the dictionary in a new VoteContext, so no state lives in the
            // context itself.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new VoteContext(data)));
        }

        /// <summary>Comme <see cref="Before"/>, après le décompte.</summary>
        public static void After(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new VoteContext(data)));
        }

        /// <summary>Données d'un nouveau vote.</summary>
        public static IDictionary<string, object> NewData()
        {
            // A fresh weight map per vote, so weights never carry over from one vote to the next.
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False,
            };
        }
    }
}
