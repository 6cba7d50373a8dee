using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    // Quel rôle étendu un joueur reçoit. Valeurs alignées sur l'enum `RoleClass` du jeu
    // (Villager..Knight) afin que le comportement existant reste inchangé, puis les rôles
    // réellement ajoutés par les mods.
    public enum ExtendedRole
    {
        /// <summary>
        /// These numeric values are stored and compared as integers, so existing entries must keep
        /// their numbers; new roles get the next free value.
        /// </summary>
        Villager = 0, Alchemist = 1, Hunter = 2, Wolf = 3, Porcupines = 4, Knight = 5,
        Alpha = 6, Snake = 7, LittleGirl = 8, Rat = 9, None = 10,
        Maire = 11, BigWolf = 12, Chef = 13, Judge = 14, Hermit = 15,
        Saboteur = 16, Carpenter = 17, Merchant = 18, Necromancer = 19, Beast = 20,
    }

    // Contrôle du vote : passes exécutées avant et après la clôture du vote.
    public static class VoteRules
    {
        /// <summary>
        /// The hook key must match the method name the pipeline patches, or the registered passes
        /// never run.
        /// </summary>
        public const string Method = "GameManager.EndVote";

        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            // Each pass gets the raw data wrapped in a VoteContext, so steps never touch the
            // dictionary keys directly.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new VoteContext(data)));
        }

        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new VoteContext(data)));
        }

        // Données initiales d'une passe : poids par cible et annulation.
        public static IDictionary<string, object> NewData()
        {
            // The pipeline data starts with an empty weight per target id and cancellation off;
            // passes add to these values.
            return new Dictionary<string, object>
            {
                { "weights", new Dictionary<int, int>() },
                { "cancel", HookPipeline.False },
            };
        }
    }
}
