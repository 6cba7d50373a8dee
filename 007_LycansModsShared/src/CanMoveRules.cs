using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Droit de bouger (<c>PlayerController.IsCanMove</c>). data = { player, decision, cancel } :
    /// la première règle qui a un avis (<see cref="CanMoveDecision.Allow"/> ou
    /// <see cref="CanMoveDecision.Deny"/>), dans l'ordre des priorités, l'emporte ; sans avis, le
    /// jeu décide.
    /// </summary>
    public static class CanMoveRules
    {
        public const string Method = "PlayerController.IsCanMove";
        private const string DecisionKey = "decision";

        // Décisions déjà boxées (0 sans avis, 1 autorisé, 2 refusé).
        private static readonly object[] Boxed = { 0, 1, 2 };

        public static void Decide(int priority, string owner, Func<PlayerController, CanMoveDecision> rule)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                CanMoveDecision decision = rule((PlayerController)data["player"]);
                if (decision == CanMoveDecision.NoOpinion) return;
                // L'annulation arrête les règles suivantes : le premier avis tranche.
                data[DecisionKey] = Boxed[(int)decision];
                data["cancel"] = HookPipeline.True;
            });
        }

        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object> { [DecisionKey] = Boxed[0], ["cancel"] = HookPipeline.False };
        }

        /// <summary>0 = sans avis (le jeu décide), 1 = autorisé, 2 = refusé.</summary>
        public static int Run(IDictionary<string, object> data, PlayerController player)
        {
            data["player"] = player;
            data[DecisionKey] = Boxed[0];
            data["cancel"] = HookPipeline.False;
            HookPipeline.RunBefore(Method, data);
            return (int)data[DecisionKey];
        }
    }
}
