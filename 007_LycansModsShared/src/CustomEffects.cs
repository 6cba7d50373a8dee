using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Effets de potion ajoutés par les mods (une classe dérivée de <see cref="CustomEffect"/>).
    /// Lycans Core donne à chacun un préfab réseau, l'ajoute à la table des effets du jeu, le met
    /// dans le tirage des potions de l'alchimiste tant qu'il est actif, et le pose sur le buveur.
    /// Registre par AppDomain, trié par clé : la table des effets est la même sur chaque machine.
    /// </summary>
    public static class CustomEffects
    {
        // [type de l'effet, actif (Func<bool>), durée en s (Func<float>), gorgée (Action<joueur, serveur ?>)]
        private const string DefinitionsKey = "lycans.mods.effects.definitions";
        private const string ApplyKey = "lycans.mods.effects.apply";

        /// <summary>
        /// onDrink : appelé à la gorgée sur chaque machine (le booléen dit si c'est l'hôte), avant que
        /// l'hôte ne pose l'effet pour <paramref name="duration"/> secondes.
        /// </summary>
        public static void Define(string key, Type effectType, Func<bool> enabled, Func<float> duration,
            Action<PlayerController, bool> onDrink = null)
        {
            Definitions()[key] = new object[] { effectType, enabled ?? (() => true), duration, onDrink };
        }

        /// <summary>Pose l'effet de cette clé sur le joueur, sans potion (hôte seulement).</summary>
        public static void Apply(string key, PlayerController player, float duration)
        {
            Action<string, PlayerController, float> apply = AppDomain.CurrentDomain.GetData(ApplyKey) as Action<string, PlayerController, float>;
            if (apply != null) apply(key, player, duration);
            else Log.Warning("[Effects] « " + key + " » non appliqué : Lycans Core n'est pas chargé.");
        }

        /// <summary>Publié par Lycans Core.</summary>
        public static void PublishApply(Action<string, PlayerController, float> apply)
        {
            AppDomain.CurrentDomain.SetData(ApplyKey, apply);
        }

        public static SortedDictionary<string, object[]> Definitions()
        {
            SortedDictionary<string, object[]> table = AppDomain.CurrentDomain.GetData(DefinitionsKey) as SortedDictionary<string, object[]>;
            if (table == null)
            {
                table = new SortedDictionary<string, object[]>(StringComparer.Ordinal);
                AppDomain.CurrentDomain.SetData(DefinitionsKey, table);
            }
            return table;
        }
    }
}
