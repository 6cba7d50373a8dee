using System.Collections.Generic;
using Fusion;

namespace LycansMods.Shared
{
    /// <summary>
    /// Ce qu'un mod sait de la fin d'un vote.
    /// </summary>
    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;
        internal VoteContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        private Dictionary<int, int> Weights
        {
            // Keyed by PlayerRef.PlayerId, not by player index; a player absent from the map
            // weighs 1.
            get { return (Dictionary<int, int>)_data["weights"]; }
        }
        /// <summary>Poids de la voix d'un joueur — 1 sauf changé par un mod.</summary>
        public int GetWeight(PlayerController voter)
        {
            int weight;
            return Weights.TryGetValue(voter.Ref.PlayerId, out weight) ? weight : 1;
        }
        /// <summary>Change le poids d'une voix, pour ce vote-là.</summary>
        public void SetWeight(PlayerController voter, int weight)
        {
            // Weights live only in this vote's data, so they reset with each call to NewData.
            Weights[voter.Ref.PlayerId] = weight;
        }
        /// <summary>Le joueur désigné, ou <c>null</c>.</summary>
        public PlayerController Eliminated
        {
            get
            {
                object value;
                // Absent until the end of the vote, so Before steps always read null.
                return _data.TryGetValue("eliminated", out value) ? (PlayerController)value : null;
            }
        }
        /// <summary>Annule la fin du vote.</summary>
        public bool Cancel
        {
            get { return HookPipeline.IsCancelled(_data); }
            // Goes through HookPipeline.Box so IsCancelled sees the same shared boxed values used
            // elsewhere.
            set { _data["cancel"] = HookPipeline.Box(value); }
        }
    }

    /// <summary>
    /// Étapes posées par les mods autour de la fin du vote.
    /// </summary>
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";
        /// <summary>Avant le décompte — pour les poids et <c>Cancel</c>.</summary>
        public static void Before(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                delegate(IDictionary<string, object> data) { step(new VoteContext(data)); });
        }
        /// <summary>Après, sur le joueur désigné (<c>"eliminated"</c>).</summary>
        public static void After(int priority, string owner, System.Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After,
                delegate(IDictionary<string, object> data) { step(new VoteContext(data)); });
        }

        /// <summary>Les données d'un vote, poids vides et non annulé.</summary>
        public static IDictionary<string, object> NewData()
        {
            // The "weights" map must be present before Before steps run, since GetWeight casts it
            // directly.
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False
            };
        }
    }
}
