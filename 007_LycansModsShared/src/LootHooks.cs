using System;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>Butins des autres mods : les coffres (mod Coffres) publient leur remplissage.</summary>
    public static class LootHooks
    {
        private const string ChestsKey = "lycans.mods.loot.refillchests";

        /// <summary>
        /// Hôte : remplit les coffres à moins de <paramref name="radius"/> m, chaque place libre
        /// avec <paramref name="chancePercent"/> % de chances ; le nombre de butins ajoutés (0 sans
        /// le mod Coffres).
        /// </summary>
        public static int RefillChestsNear(Vector3 center, float radius, int chancePercent)
        {
            Func<Vector3, float, int, int> refill = AppDomain.CurrentDomain.GetData(ChestsKey) as Func<Vector3, float, int, int>;
            return refill != null ? refill(center, radius, chancePercent) : 0;
        }

        /// <summary>Publié par le mod Coffres.</summary>
        public static void PublishChests(Func<Vector3, float, int, int> refill)
        {
            AppDomain.CurrentDomain.SetData(ChestsKey, refill);
        }
    }
}
