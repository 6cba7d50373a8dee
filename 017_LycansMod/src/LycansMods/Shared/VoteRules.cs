using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    // Règles de vote branchées sur GameManager.EndVote via HookPipeline, avant ou après le
    // traitement natif. Chaque étape reçoit un VoteContext construit sur les données partagées.
    public static class VoteRules
    {
        /// <summary>
        /// All Before and After steps share this one hook key, so their priorities are ordered
        /// together per phase.
        /// </summary>
        public const string Method = "GameManager.EndVote";

        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            // A new VoteContext wraps the same dictionary on each call, so changes a step makes
            // reach later steps through the shared data.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, delegate(IDictionary<string, object> data) { step(new VoteContext(data)); });
        }

        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, delegate(IDictionary<string, object> data) { step(new VoteContext(data)); });
        }

        // Données initiales d'un vote : poids vides et cancel à faux.
        public static IDictionary<string, object> NewData()
        {
            // Each vote needs a fresh weights dictionary, since reusing one would carry weights
            // over between votes.
            return new Dictionary<string, object>() { { "weights", new Dictionary<int, int>() }, { "cancel", HookPipeline.False } };
        }
    }
}
