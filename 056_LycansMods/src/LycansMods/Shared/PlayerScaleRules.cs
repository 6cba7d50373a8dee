/*
 * Computes a player's scale by running registered factor steps through the shared hook pipeline
 * under one method key. Each step multiplies slot 0 of a shared float array and may set slot 1 as
 * an instant flag. NewData allocates that array, and Run resets both slots, runs the pipeline and
 * reads them back.
 */
using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Règle d'échelle : l'échelle du joueur (`PlayerController.Scale`) traverse un
    /// pipeline de facteurs — chacun multiplie, et un facteur non neutre qui demande un
    /// rétrécissement instantané rend la transition instantanée.
    /// </summary>
    public static class PlayerScaleRules
    {
        public const string Method = "PlayerController.Scale";

        public static void Factor(
            int priority,
            string owner,
            Func<PlayerController, float> factor,
            bool instantShrink = false)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                float[] values = (float[])data["values"];
                float value = factor((PlayerController)data["player"]);
                values[0] *= value;
                // For example, factors 0.5 and 2 give a scale of 1.0, but a 0.5 step registered
                // with instantShrink still marks the transition instant.
                if (instantShrink && !UnityEngine.Mathf.Approximately(value, 1f))
                {
                    values[1] = 1f;
                }
            });
        }

        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object> { ["values"] = new float[2] };
        }

        public static float Run(IDictionary<string, object> data, PlayerController player, out bool instant)
        {
            data["player"] = player;
            data["cancel"] = HookPipeline.False;
            float[] values = (float[])data["values"];
            values[0] = 1f;
            values[1] = 0f;
            HookPipeline.RunBefore(Method, data);
            // Slot 1 is only ever set to 1, so comparing against 0.5 reads it as a flag.
            instant = values[1] > 0.5f;
            return values[0];
        }
    }
}
