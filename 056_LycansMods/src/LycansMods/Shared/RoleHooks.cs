/*
 * Lets code query role rules published by another mod through AppDomain data, with fixed fallbacks
 * when nothing is published. PublishSaboteur and PublishCarpenter store the delegates under string
 * keys. The query members look the delegates up on each call, so a publication made later still
 * takes effect. Without a publication, a player is never a silent saboteur, saboteur damage is 30,
 * and both carpenter factors are 1.
 */
using System;

namespace LycansMods.Shared
{
    /// <summary>
    /// Indirections vers un mod de rôles (optionnel) : règles résolues sur un joueur
    /// (Saboteur, Carpenter). No-op sans publication.
    /// </summary>
    public static class RoleHooks
    {
        private const string SaboteurKey = "lycans.roles.saboteur.silent";
        private const string SaboteurDamageKey = "lycans.roles.saboteur.damage";
        private const string CarpenterSpeedKey = "lycans.roles.carpenter.speed";
        private const string CarpenterHpKey = "lycans.roles.carpenter.hp";

        public static bool IsSilentSaboteur(PlayerController player)
        {
            Func<PlayerController, bool> f =
                AppDomain.CurrentDomain.GetData(SaboteurKey) as Func<PlayerController, bool>;
            // A null player returns false before the delegate is called.
            return player != null && f != null && f(player);
        }

        public static int SaboteurDamage
        {
            get { Func<int> f = AppDomain.CurrentDomain.GetData(SaboteurDamageKey) as Func<int>;
                return f != null ? f() : 30; }
        }

        /// <summary>Facteur de vitesse de constructeur résolu sur un joueur (Carpenter) — 1 sinon.</summary>
        public static float BuildSpeed(PlayerController player)
        {
            Func<PlayerController, float> f =
                player != null ? AppDomain.CurrentDomain.GetData(CarpenterSpeedKey) as Func<PlayerController, float> : null;
            // Published factors are floored at 0.1, so a result of 0 or below becomes 0.1, while
            // 2.5 passes through unchanged.
            return f != null ? Math.Max(0.1f, f(player)) : 1f;
        }

        /// <summary>Facteur de PV de barricade résolu sur le constructeur (Carpenter) — 1 sinon.</summary>
        public static float BarricadeHpFactor(PlayerController player)
        {
            Func<PlayerController, float> f =
                player != null ? AppDomain.CurrentDomain.GetData(CarpenterHpKey) as Func<PlayerController, float> : null;
            return f != null ? Math.Max(0.1f, f(player)) : 1f;
        }

        public static void PublishSaboteur(Func<PlayerController, bool> silent, Func<int> damage)
        {
            // Passing null delegates clears the entries, which restores the fallbacks because the
            // as-casts then yield null.
            AppDomain.CurrentDomain.SetData(SaboteurKey, silent);
            AppDomain.CurrentDomain.SetData(SaboteurDamageKey, damage);
        }

        public static void PublishCarpenter(Func<PlayerController, float> speed, Func<PlayerController, float> hp)
        {
            AppDomain.CurrentDomain.SetData(CarpenterSpeedKey, speed);
            AppDomain.CurrentDomain.SetData(CarpenterHpKey, hp);
        }
    }
}
