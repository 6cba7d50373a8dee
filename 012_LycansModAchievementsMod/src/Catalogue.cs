using System;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.AchievementsMod
{
    /// <summary>
    /// One achievement or challenge. It is a challenge when Tiers is non-empty, and its Domain is
    /// Mods whenever Mod is set, whatever the tiers.
    /// </summary>
    internal sealed class Def
    {
        public string Id, Name, Description, Hint, Mod, Icon = "✦", Category = "Divers", Unit;
        public Rarity Rarity;
        public bool Hidden;

        /// <summary>Clé de compteur suivi par les events du mod.</summary>
        public string Counter;
        /// <summary>Clé dont on suit le nombre d'éléments distincts (types de monstre, ordres…).</summary>
        public string Set;
        /// <summary>Compteur tenu par le mod, figé à la fin de partie.</summary>
        public string GameCounter;

        /// <summary>
        /// Goal is only used when GoalFn is null; GoalValue calls GoalFn on every read.
        /// </summary>
        public long Goal;
        public long[] Tiers;
        public Func<long> GoalFn;
        public Func<bool> Condition;
        public Func<bool> Visible;
        /// <summary>Diviseur d'affichage (ex. secondes → dixièmes).</summary>
        public long Divisor = 1;

        public long GoalValue => GoalFn != null ? GoalFn() : Goal;
        public bool IsChallenge => Tiers != null && Tiers.Length > 0;
        /// <summary>
        /// Throws if Rarity falls outside the four entries of Rarities.Points.
        /// </summary>
        public int Points => Rarities.Points[(int)Rarity];
        public Domain Domain => Mod != null ? Domain.Mods : IsChallenge ? Domain.Challenges : Domain.Achievements;
    }

    /// <summary>Un mod allié : grimoire annexe dans l'onglet dédié.</summary>
    internal sealed class ModInfo
    {
        public string Id, Name, Icon;
        public string Guid;
        public string Author = "Calrinex";

        /// <summary>
        /// A mod with no Guid always counts as installed; otherwise it must be loaded by the
        /// BepInEx chainloader.
        /// </summary>
        public bool Installed => Guid == null || BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
        /// <summary>
        /// Empty when the Guid is null or the plugin is not loaded.
        /// </summary>
        public string Version => Guid != null && BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info)
            ? info.Metadata.Version.ToString()
            : "";
    }

    /// <summary>Une ligne des statistiques : un compteur re-calculé sur le profil affiché.</summary>
    internal sealed class StatDef
    {
        public string Group;
        public string Label;
        /// <summary>Compteur simple.</summary>
        public string Key;
        /// <summary>Valeur calculée à partir des compteurs (ratios).</summary>
        public Func<Func<string, long>, double> Compute;
        /// <summary>Valeur pré-formatée (durée de partie).</summary>
        public Func<string> Text;
        /// <summary>Barres par valeur nommée kills.KEY : {nom, clé}.</summary>
        public string[][] Bars;
        /// <summary>Clé de taille d'un ensemble (types distincts).</summary>
        public string SetKey;
        /// <summary>Univers fixe pour un ensemble ({catalogue clé, catalogue nom}).</summary>
        public string[] All;
        /// <summary>Univers pour un ensemble dont les clés de départ dépendent des achievements chargés (renégats).</summary>
        public Func<string[]> AllFn;
        /// <summary>
        /// Formatting key read by the statistics view; "number" is the default.
        /// </summary>
        public string Format = "number";

        public bool IsBars => Bars != null;
        public bool IsSet => SetKey != null;
    }
}
