using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Contexte typé de la sélection de cible (`CheckPlayerRayCast`) : qui regarde qui,
    /// à quelle distance, et avec quelle portée.
    /// </summary>
    public sealed class PlayerTargetContext
    {
        /// <summary>
        /// Thin view over the pipeline data: reads and writes go straight to the shared dictionary,
        /// so every step sees the same values.
        /// </summary>
        private readonly IDictionary<string, object> _data;

        internal PlayerTargetContext(IDictionary<string, object> data) { _data = data; }

        private float[] Values { get { return (float[])_data["values"]; } }

        public PlayerController Player { get { return (PlayerController)_data["player"]; } }

        public PlayerController Target { get { return (PlayerController)_data["target"]; } }

        public float Distance { get { return Values[0]; } }

        public float Range { get { return Values[1]; } set { Values[1] = value; } }

        /// <summary>
        /// Strict comparison: a target at exactly the range distance is out of range.
        /// </summary>
        public bool InRange { get { return Distance < Range; } }

        /// <summary>A offert une cible — les offres suivantes s'abstiennent.</summary>
        public bool Offered
        {
            get { return (bool)_data["offered"]; }
            set { _data["offered"] = HookPipeline.Box(value); }
        }
    }

    /// <summary>
    /// Règle des cibles : ajuster la portée puis offrir (ou non) une cible — la première
    /// offre acceptée l'emporte.
    /// </summary>
    public static class PlayerTargetRules
    {
        public const string Method = "PlayerController.CheckPlayerRayCast";

        /// <summary>Avant le scan : régler la portée (`ctx.Range`).</summary>
        public static void AdjustRange(int priority, string owner, Action<PlayerTargetContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before,
                data => step(new PlayerTargetContext(data)));
        }

        /// <summary>Après le scan, si rien n'a été offert : offrir la cible mesurée.</summary>
        public static void Offer(
            int priority,
            string owner,
            Func<PlayerTargetContext, bool> offer)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data =>
            {
                PlayerTargetContext context = new PlayerTargetContext(data);
                // Once one Offer step accepts, later steps skip calling their offer at all, so
                // priority order decides which offer wins.
                if (!context.Offered && offer(context))
                {
                    context.Offered = true;
                }
            });
        }

        public static IDictionary<string, object> NewData()
        {
            // Slot 0 holds the measured distance, slot 1 the range that Before steps may adjust.
            return new Dictionary<string, object> { ["values"] = new float[2] };
        }

        public static void Reset(
            IDictionary<string, object> data,
            PlayerController player,
            PlayerController target,
            float distance)
        {
            data["player"] = player;
            data["target"] = target;
            data["offered"] = HookPipeline.False;
            data["cancel"] = HookPipeline.False;
            float[] values = (float[])data["values"];
            values[0] = distance;
            // Default range before any AdjustRange step runs; for example a target at 1.2 is in
            // range, one at 1.5 is not.
            values[1] = 1.5f;
        }
    }
}
