/*
 * Resizes player models every frame, on every machine, by the factor PlayerScaleRules.Run returns.
 * A player starts being tracked the first time the factor differs from 1: its localScale at that
 * moment is stored as the base, and the applied factor starts at 1. Each frame the factor moves
 * toward the target by at most ChangePerSecond × deltaTime, or jumps to it when immediate is set.
 * Once both the target and the applied factor are 1, the base is restored and the player's entries
 * are removed.
 */
using System.Collections.Generic;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Core
{
    /// <summary>
    /// Taille des personnages : les règles des mods donnent la taille cible.
    /// Le changement est progressif, sauf demande immédiate ; à 1,
    /// l'échelle de base est rétablie exactement.
    /// </summary>
    internal static class PlayerScaleCore
    {
        private static readonly IDictionary<string, object> Data =
            PlayerScaleRules.NewData();

        /// <summary>
        /// Échelles de base et dernière taille appliquée, par joueur.
        /// </summary>
        private static readonly Dictionary<int, Vector3> BaseScales = new Dictionary<int, Vector3>();
        /// <summary>
        /// Keyed by player Index. Entries are always added to and removed from both dictionaries
        /// together.
        /// </summary>
        private static readonly Dictionary<int, float> Applied = new Dictionary<int, float>();

        /// <summary>
        /// Variation maximale de taille par seconde.
        /// </summary>
        private const float ChangePerSecond = 1.5f;

        public static void Install()
        {
            // Toutes les machines : la taille visuelle doit suivre.
            On.PlayerController.Update += (orig, self) =>
            {
                orig(self);
                if (self == null)
                {
                    return;
                }

                float raw = PlayerScaleRules.Run(Data, self, out bool immediate);

                bool known = BaseScales.TryGetValue(self.Index, out Vector3 baseScale);
                // An untracked player at factor 1 is left untouched.
                if (known == false && Mathf.Approximately(raw, 1f))
                {
                    return;
                }

                if (known == false)
                {
                    baseScale = self.transform.localScale;
                    BaseScales[self.Index] = baseScale;
                    Applied[self.Index] = 1f;
                }

                // Immédiat : taille cible appliquée directement ;
                // sinon interpolation linéaire jusqu'à la cible.
                float scale = immediate
                    ? raw
                    : Mathf.MoveTowards(
                        Applied[self.Index],
                        raw,
                        ChangePerSecond * Time.deltaTime);

                // Example: going from 2 to 1, a 0.1 s frame moves 2 to 1.85. After about 0.67 s
                // both values are 1, and the stored base itself is restored rather than base × 1.
                if (Mathf.Approximately(scale, 1f) && Mathf.Approximately(raw, 1f))
                {
                    // Retour exact : on rend l'échelle de base d'origine.
                    self.transform.localScale = baseScale;
                    BaseScales.Remove(self.Index);
                    Applied.Remove(self.Index);
                    return;
                }

                Applied[self.Index] = scale;
                // The scale always comes from the stored base, so the factors do not compound from
                // frame to frame.
                self.transform.localScale = baseScale * scale;
            };
        }
    }
}
