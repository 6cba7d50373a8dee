using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Le déroulement d'un vote (<c>GameManager.EndVote</c>), exposé comme une
    /// règle composée : les étapes s’empilent par <b>score de priorité</b>.
    ///
    /// L’avant calcule les poids (1 par défaut ; un mod peut en donner plus,
    /// ex. le maire × 2). L’après porte les effets secondaires.
    /// </summary>
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        /// <summary>
        /// Étape placée avant le calcul du vote — typiquement pour sommer son
        /// poids (<c>ctx.SetWeight(joueur, ctx.GetWeight(joueur) + 1)</c>).
        /// </summary>
        public static void Before(int priority, string owner, System.Action<VoteContext> step)
        {
            // Each step gets a new view over the same dictionary, so weights set by earlier steps
            // are visible to later ones.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                data => step(new VoteContext(data)));
        }

        /// <summary>
        /// Étape placée après — pour agir sur le résultat (effets secondaires).
        /// </summary>
        public static void After(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After,
                data => step(new VoteContext(data)));
        }

        /// <summary>
        /// Every vote needs fresh data. The weights map starts empty, which means every voter has
        /// weight 1.
        /// </summary>
        public static IDictionary<string, object> NewData() => new Dictionary<string, object>
        {
            ["weights"] = new Dictionary<int, int>(),
            ["cancel"] = HookPipeline.False,
        };
    }

    /// <summary>Vue typée d’un vote, portée par le pipeline.</summary>
    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;

        internal VoteContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        private Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

        /// <summary>
        /// Poids d’un joueur dans ce vote (1 par défaut).
        /// </summary>
        public int GetWeight(PlayerController voter)
        {
            // Weights are keyed by PlayerId. A voter with no entry counts as 1, so an additive
            // step should read GetWeight before it calls SetWeight.
            return Weights.TryGetValue(voter.Ref.PlayerId, out int weight) ? weight : 1;
        }

        public void SetWeight(PlayerController voter, int weight)
        {
            // This overwrites the weight rather than adding to it. A later step with the same
            // voter replaces the earlier value.
            Weights[voter.Ref.PlayerId] = weight;
        }

        /// <summary>
        /// Joueur éliminé par ce vote (après dépouillement), ou <c>null</c>.
        /// </summary>
        public PlayerController Eliminated =>
            _data.TryGetValue("eliminated", out var p) ? (PlayerController)p : null;

        /// <summary>Annule la suite du vote original (l'élimination).</summary>
        public bool Cancel
        {
            get => HookPipeline.IsCancelled(_data);
            // Cancel is stored boxed in the shared data, so later steps and the caller see the
            // same flag.
            set => _data["cancel"] = HookPipeline.Box(value);
        }
    }
}
