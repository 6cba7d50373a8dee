/*
 * Lets role mods publish delegates into the AppDomain, and lets any other mod query them without
 * referencing the role's assembly. Each reader fetches its delegate by key and casts it with as.
 * It falls back to a neutral default when nothing of that exact type is stored, so callers never
 * need to know whether the Saboteur or Carpenter role is loaded. The Publish methods overwrite
 * earlier delegates under the same keys.
 */
using System;

namespace LycansMods.Shared
{
    public static class RoleHooks
    {
        /// <summary>
        /// These are the keys for the shared AppDomain slots. A publisher and its readers must use
        /// the same string and delegate type for a lookup to succeed.
        /// </summary>
        private const string SaboteurKey = "lycans.roles.saboteur.silent";
        private const string SaboteurDamageKey = "lycans.roles.saboteur.damage";
        private const string CarpenterSpeedKey = "lycans.roles.carpenter.speed";
        private const string CarpenterHpKey = "lycans.roles.carpenter.hp";
        private const string PortalNearKey = "lycans.roles.saboteur.portalNear";
        private const string PortalPosKey = "lycans.roles.saboteur.portalPos";
        private const string PortalRepairKey = "lycans.roles.saboteur.repair";
        /// <summary>
        /// A null player gives false before any lookup, and so does an unpublished role.
        /// </summary>
        public static bool IsSilentSaboteur(PlayerController player)
        {
            if (player == null) return false;
            Func<PlayerController, bool> silent = AppDomain.CurrentDomain.GetData(SaboteurKey)
                as Func<PlayerController, bool>;
            return silent != null && silent(player);
        }

        /// <summary>Dégâts de l'attaque Saboteur (30 si le rôle n'est pas chargé).</summary>
        public static int SaboteurDamage
        {
            get
            {
                Func<int> damage = AppDomain.CurrentDomain.GetData(SaboteurDamageKey) as Func<int>;
                // The published value is returned as is, with no clamping.
                return damage == null ? 30 : damage();
            }
        }
        /// <summary>
        /// Multiplicateur de vitesse de construction du Carpenter (1 si le rôle
        /// n'est pas chargé). C'est le Carpenter lui-même qui connaît la règle,
        /// les autres mods ne la voient pas.
        /// </summary>
        public static float BuildSpeed(PlayerController player)
        {
            if (player == null) return 1f;
            Func<PlayerController, float> speed = AppDomain.CurrentDomain.GetData(CarpenterSpeedKey)
                as Func<PlayerController, float>;
            // The published multiplier is floored at 0.1, so a returned 0 or a negative speed
            // becomes 0.1; values above that are used unchanged.
            return speed == null ? 1f : Math.Max(0.1f, speed(player));
        }

        /// <summary>
        /// Multiplicateur de HP des barricades (1 si le rôle n'est pas chargé).
        /// </summary>
        public static float BarricadeHpFactor(PlayerController player)
        {
            if (player == null) return 1f;
            Func<PlayerController, float> hp = AppDomain.CurrentDomain.GetData(CarpenterHpKey)
                as Func<PlayerController, float>;
            // This uses the same floor as BuildSpeed, so a published 0.05 becomes 0.1.
            return hp == null ? 1f : Math.Max(0.1f, hp(player));
        }

        /// <summary>
        /// Index du portail endommagé le plus proche du joueur,
        /// ou -1 s'il n'y en a pas ou si le rôle n'est pas chargé.
        /// </summary>
        public static int DamagedPortalNear(PlayerController player)
        {
            if (player == null) return -1;
            Func<PlayerController, int> near = AppDomain.CurrentDomain.GetData(PortalNearKey)
                as Func<PlayerController, int>;
            // With no published function the answer is -1; otherwise the published result is
            // passed through unchanged.
            return near == null ? -1 : near(player);
        }

        public static UnityEngine.Vector3 PortalPosition(int index)
        {
            Func<int, UnityEngine.Vector3> position = AppDomain.CurrentDomain.GetData(PortalPosKey)
                as Func<int, UnityEngine.Vector3>;
            // Without a published portal function this returns Vector3.zero for any index.
            return position == null ? UnityEngine.Vector3.zero : position(index);
        }

        public static void RepairPortal(int index)
        {
            Action<int> repair = AppDomain.CurrentDomain.GetData(PortalRepairKey) as Action<int>;
            // Nothing happens when no repair action is published.
            if (repair != null) repair(index);
        }

        /// <summary>
        /// All three portal delegates are stored together. A null argument clears its slot, so the
        /// matching reader then returns its default.
        /// </summary>
        public static void PublishPortals(Func<PlayerController, int> damagedNear,
            Func<int, UnityEngine.Vector3> position, Action<int> repair)
        {
            AppDomain.CurrentDomain.SetData(PortalNearKey, damagedNear);
            AppDomain.CurrentDomain.SetData(PortalPosKey, position);
            AppDomain.CurrentDomain.SetData(PortalRepairKey, repair);
        }
        public static void PublishSaboteur(Func<PlayerController, bool> silent, Func<int> damage)
        {
            AppDomain.CurrentDomain.SetData(SaboteurKey, silent);
            AppDomain.CurrentDomain.SetData(SaboteurDamageKey, damage);
        }
        /// <summary>
        /// Readers call these delegates only with a non-null player, so the Carpenter mod decides
        /// the values per player.
        /// </summary>
        public static void PublishCarpenter(Func<PlayerController, float> speed, Func<PlayerController, float> hp)
        {
            AppDomain.CurrentDomain.SetData(CarpenterSpeedKey, speed);
            AppDomain.CurrentDomain.SetData(CarpenterHpKey, hp);
        }
    }
}
