using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Récolte d'un butin, sur l'hôte (<c>Loot.Rpc_Collect</c>, et les coffres du mod Coffres).
    /// data = { player, loot, score, hunger, cancel } — score et hunger : ce que la récolte
    /// rapporte, à la place des valeurs du butin ; une étape « avant » peut les changer ou annuler
    /// la récolte, les étapes « après » voient ce qui a été appliqué.
    /// </summary>
    public sealed class LootCollectContext
    {
        private readonly IDictionary<string, object> _data;

        internal LootCollectContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        public PlayerController Player { get { return (PlayerController)_data["player"]; } }

        public Loot Loot { get { return (Loot)_data["loot"]; } }

        /// <summary>Points de récolte pour le village.</summary>
        public int Score { get { return (int)_data["score"]; } set { _data["score"] = value; } }

        /// <summary>Nourriture reçue par le joueur.</summary>
        public int Hunger { get { return (int)_data["hunger"]; } set { _data["hunger"] = value; } }
    }

    public static class LootRules
    {
        public const string Method = "Loot.Rpc_Collect";

        public static void Before(int priority, string owner, Action<LootCollectContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new LootCollectContext(data)));
        }

        public static void After(int priority, string owner, Action<LootCollectContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new LootCollectContext(data)));
        }

        /// <summary>Les valeurs de départ sont celles du butin.</summary>
        public static IDictionary<string, object> NewData(PlayerController player, Loot loot)
        {
            return new Dictionary<string, object>
            {
                ["player"] = player,
                ["loot"] = loot,
                ["score"] = loot.ScoreValue,
                ["hunger"] = loot.HungerValue,
                ["cancel"] = HookPipeline.False
            };
        }
    }
}
