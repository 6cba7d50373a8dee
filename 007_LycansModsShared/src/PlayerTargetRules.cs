using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Zone de saut / récupération de corps. <c>PlayerController.CheckPlayerRayCast</c>
    /// portait une portée de 1.5 m en dur : un rôle ne pouvait ni l'élargir pour
    /// tout le monde, ni la réserver à certains joueurs.
    /// </summary>
    public sealed class PlayerTargetContext
    {
        private readonly IDictionary<string, object> _data;

        /// <summary>
        /// Internal: contexts are only made over data shaped by NewData and Reset, which guarantee
        /// the keys read below.
        /// </summary>
        internal PlayerTargetContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        private float[] Values { get { return (float[])_data["values"]; } }

        public PlayerController Player { get { return (PlayerController)_data["player"]; } }

        /// <summary>Le Hide, le corps ou le joueur visé.</summary>
        public PlayerController Target { get { return (PlayerController)_data["target"]; } }

        public float Distance { get { return Values[0]; } }

        public float Range { get { return Values[1]; } set { Values[1] = value; } }

        /// <summary>
        /// Strict comparison: a target exactly at Range is out of reach.
        /// </summary>
        public bool InRange { get { return Distance < Range; } }

        /// <summary>A-t-on proposé la cible ? Celui qui répond en premier gagne.</summary>
        public bool Offered { get { return (bool)_data["offered"]; } set { _data["offered"] = HookPipeline.Box(value); } }
    }

    public static class PlayerTargetRules
    {
        public const string Method = "PlayerController.CheckPlayerRayCast";

        /// <summary>
        /// Before steps can change Range, and later priorities see the value left by earlier ones.
        /// </summary>
        public static void AdjustRange(int priority, string owner, Action<PlayerTargetContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
                step(new PlayerTargetContext(data)));
        }

        /// <summary>
        /// After steps run in priority order; once one offers, later offers are skipped without
        /// being called.
        /// </summary>
        public static void Offer(int priority, string owner, Func<PlayerTargetContext, bool> offer)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data =>
            {
                PlayerTargetContext context = new PlayerTargetContext(data);
                if (!context.Offered && offer(context)) context.Offered = true;
            });
        }

        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object> { ["values"] = new float[2] };
        }

        /// <summary>
        /// Must be called before each raycast check, since AdjustRange steps may have changed Range
        /// on the previous call.
        /// </summary>
        public static void Reset(IDictionary<string, object> data,
            PlayerController player, PlayerController target, float distance)
        {
            data["player"] = player;
            data["target"] = target;
            data["offered"] = HookPipeline.False;
            data["cancel"] = HookPipeline.False;
            float[] values = (float[])data["values"];
            values[0] = distance;
            // Default reach of 1.5 m; every AdjustRange step starts from this value.
            values[1] = 1.5f;
        }
    }
}
