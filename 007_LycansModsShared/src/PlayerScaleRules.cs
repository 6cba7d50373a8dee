using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Change la taille du loup. <c>PlayerController.Scale</c> (before) reçoit
    /// data = { player, values:float[2] } — values[0] est le facteur, values[1]
    /// vaut 1.0 pour un changement instantané de la taille visible (et non une
    /// transition lente du capsule). Plusieurs rôles peuvent piloter ce facteur.
    /// </summary>
    public static class PlayerScaleRules
    {
        /// <summary>
        /// Hook key shared with HookPipeline; every registered factor and the caller of Run must
        /// use this exact string.
        /// </summary>
        public const string Method = "PlayerController.Scale";

        public static void Factor(int priority, string owner,
            Func<PlayerController, float> factor, bool instantShrink = false)
        {
            // Factors multiply, so order among priorities does not change the final size; only the
            // instant flag is sticky once any step sets it.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                float[] values = (float[])data["values"];
                float value = factor((PlayerController)data["player"]);
                values[0] *= value;
                // A factor of exactly 1 leaves the flag alone, so a role that is inactive for this
                // player cannot force an instant change on others.
                if (instantShrink && !UnityEngine.Mathf.Approximately(value, 1f))
                {
                    values[1] = 1f;
                }
            });
        }

        /// <summary>
        /// One data object can be reused across calls: Run resets both slots every time, so no
        /// value carries over.
        /// </summary>
        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object> { ["values"] = new float[2] };
        }

        public static float Run(IDictionary<string, object> data,
            PlayerController player, out bool instant)
        {
            // Run overwrites player, cancel and both values, so a reused dictionary starts from
            // factor 1 and no instant change.
            data["player"] = player;
            data["cancel"] = HookPipeline.False;
            float[] values = (float[])data["values"];
            values[0] = 1f;
            values[1] = 0f;
            HookPipeline.RunBefore(Method, data);
            // Threshold 0.5 rather than equality, since steps only ever write 0 or 1.
            instant = values[1] > 0.5f;
            return values[0];
        }
    }
}
