using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Ce qu'un mod peut faire sur le <b>vote final</b>, branché sur <c>GameManager.EndVote</c>.
    /// </summary>
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        /// <summary>
        /// Before steps can change weights or cancel; After steps see the outcome, including
        /// eliminated.
        /// </summary>
        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, delegate (IDictionary<string, object> data)
            {
                step(new VoteContext(data));
            });
        }

        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, delegate (IDictionary<string, object> data)
            {
                step(new VoteContext(data));
            });
        }

        /// <summary>
        /// Données initiales d'un vote : poids vides, non annulé.
        /// </summary>
        public static IDictionary<string, object> NewData()
        {
            // Each vote needs a fresh weights dictionary since steps mutate it in place.
            return new Dictionary<string, object>
            {
                { "weights", new Dictionary<int, int>() },
                { "cancel", HookPipeline.False },
            };
        }
    }

    /// <summary>Vue typée du vote, par-dessus les données brutes de la chaîne.</summary>
    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;

        internal VoteContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        private Dictionary<int, int> Weights
        {
            get { return (Dictionary<int, int>)_data["weights"]; }
        }

        /// <summary>Poids du vote du votant (<c>1</c> si aucun mod n'est encore intervenu).</summary>
        public int GetWeight(PlayerController voter)
        {
            int w;
            // Keyed by PlayerId; an absent voter counts once, an explicit 0 keeps them uncounted.
            return Weights.TryGetValue(voter.Ref.PlayerId, out w) ? w : 1;
        }

        /// <summary>Pose le poids du votant (<c>0</c> = son vote ne compte pas).</summary>
        public void SetWeight(PlayerController voter, int weight)
        {
            Weights[voter.Ref.PlayerId] = weight;
        }

        /// <summary>
        /// La cible éliminée, ou <c>null</c> s'il n'y en a pas.
        /// </summary>
        public PlayerController Eliminated
        {
            get
            {
                object v;
                // Present only if a step or the caller set "eliminated"; a value of another type
                // throws on cast.
                return _data.TryGetValue("eliminated", out v) ? (PlayerController)v : null;
            }
        }

        public bool Cancel
        {
            get { return HookPipeline.IsCancelled(_data); }
            set { _data["cancel"] = HookPipeline.Box(value); }
        }
    }
}
