using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Contexte d'une étape du vote de meeting.</summary>
    public sealed class VoteContext
    {
        /// <summary>
        /// Built from NewData, which guarantees the weights dictionary and the cancel flag.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<string, object> _data;

        internal VoteContext(System.Collections.Generic.IDictionary<string, object> data)
        {
            _data = data;
        }

        private Dictionary<int, int> Weights
        {
            get { return (Dictionary<int, int>)_data["weights"]; }
        }

        /// <summary>Force d'un vote : 1 par défaut.</summary>
        public int GetWeight(PlayerController voter)
        {
            int weight;
            // Weights are keyed by network player id; voters without an entry count as 1.
            return Weights.TryGetValue(voter.Ref.PlayerId, out weight) ? weight : 1;
        }

        /// <summary>Règle la force d'un vote.</summary>
        public void SetWeight(PlayerController voter, int weight)
        {
            // Overwrites any weight an earlier step set for this voter.
            Weights[voter.Ref.PlayerId] = weight;
        }

        /// <summary>Joueur éliminé par le vote (null si personne).</summary>
        public PlayerController Eliminated
        {
            get
            {
                object value;
                // Absent until the pipeline fills "eliminated", so Before steps normally see null.
                return _data.TryGetValue("eliminated", out value) ? (PlayerController)value : null;
            }
        }

        /// <summary>Vrai si un mod annule le traitement d'origine.</summary>
        public bool Cancel
        {
            get { return HookPipeline.IsCancelled(_data); }
            set { _data["cancel"] = HookPipeline.Box(value); }
        }
    }

    /// <summary>Étapes du vote de meeting, dans l'ordre d'exécution commun aux mods.</summary>
    public static class VoteRules
    {
        /// <summary>Méthode du jeu que les mods patchent.</summary>
        public const string Method = "GameManager.EndVote";

        /// <summary>Ajoute une étape exécutée avant le vote.</summary>
        public static void Before(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                delegate (System.Collections.Generic.IDictionary<string, object> data) { step(new VoteContext(data)); });
        }

        /// <summary>Ajoute une étape exécutée après le vote.</summary>
        public static void After(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After,
                delegate (System.Collections.Generic.IDictionary<string, object> data) { step(new VoteContext(data)); });
        }

        /// <summary>Données d'une passe de vote, prêtes pour l'exécution.</summary>
        public static System.Collections.Generic.IDictionary<string, object> NewData()
        {
            // A fresh dictionary per vote pass, so weights never carry into the next meeting.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False
            };
        }
    }
}
