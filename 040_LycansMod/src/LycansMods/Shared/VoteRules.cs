using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>Enregistrement des droits de vote (typé au-dessus des clés du conduit).</summary>
    public static class VoteRules
    {
        /// <summary>Méthode surveillée.</summary>
        public const string Method = "GameManager.EndVote";

        /// <summary>Étape exécutée avant le vote.</summary>
        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            // Each step sees the raw pipeline data wrapped in a fresh VoteContext, so state kept
            // on the context does not carry over between steps.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                data => step(new VoteContext(data)));
        }

        /// <summary>Étape exécutée après le vote.</summary>
        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After,
                data => step(new VoteContext(data)));
        }

        /// <summary>Données du conduit pour un tirage : les droits par défaut.</summary>
        public static IDictionary<string, object> NewData()
        {
            // Every draw starts from an empty weights map and an uncancelled flag, so steps
            // registered with Before begin from the default voting rights.
            var data = new Dictionary<string, object>();
            data["weights"] = new Dictionary<int, int>();
            data["cancel"] = HookPipeline.False;
            return data;
        }
    }
}
