using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    /// <summary>Traductions partagées : les entrées d'un mod sont posées dans la table
    /// « UI Text » de la localisation du jeu.
    ///
    /// Le français d'une entrée sert de repli ultime.</summary>
    public static class Translations
    {
        /// <summary>
        /// Column order here is the column order of every entry array: fr, en, de, es, tr, it. Pick
        /// indexes texts by this position.
        /// </summary>
        public static readonly string[] Languages =
        {
            "fr", "en", "de", "es", "tr", "it",
        };

        /// <summary>
        /// Display names, kept in the same order as Languages.
        /// </summary>
        public static readonly string[] LanguageNames =
        {
            "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano",
        };

        /// <summary>
        /// These keys live in the AppDomain, so every mod embedding this file reads and writes the
        /// same slots.
        /// </summary>
        private const string EntriesKey = "lycans.mods.translations.entries6";
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language";
        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>Langue choisie dans les paramètres des mods, « auto » par défaut :
        /// on suit alors la langue du jeu, puis celle du système.</summary>
        public static string Choice =>
            AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto";

        public static string Language
        {
            get
            {
                // A choice outside Languages, "auto" included, falls through to the game locale,
                // then to the system language.
                var choice = Choice;
                if (Array.IndexOf(Languages, choice) >= 0)
                    return choice;

                // Only French is taken from the game locale; every other language comes from the
                // system language, with English as default.
                if (GameLocale().StartsWith("fr", StringComparison.OrdinalIgnoreCase))
                    return "fr";

                switch (Application.systemLanguage)
                {
                    case SystemLanguage.German: return "de";
                    case SystemLanguage.Spanish: return "es";
                    case SystemLanguage.Turkish: return "tr";
                    case SystemLanguage.Italian: return "it";
                    default: return "en";
                }
            }
        }

        public static void SetLanguage(string choice)
        {
            // Null or empty is stored as "auto". The saver published by the owning mod gets the
            // normalized value.
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// <summary>Le mod qui porte ce paramètre publie sa valeur de départ et comment
        /// l'enregistrer quand elle change.</summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            // The saver is stored before the value so a SetLanguage from any mod can persist
            // through it.
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        private static string GameLocale()
        {
            // Any failure or missing locale yields "", which simply fails the French test.
            try { return UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code ?? ""; }
            catch { return ""; }
        }

        public static void Add(string key, string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            // A second Add with the same key replaces the earlier texts.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            TryPush();
        }

        /// <summary>Texte d'une entrée dans la langue choisie ; la clé elle-même si
        /// l'entrée n'existe pas.</summary>
        public static string Get(string key)
        {
            // Unknown keys come back unchanged, so a missing entry shows as its key.
            if (!Entries().TryGetValue(key, out var texts))
                return key;
            return Pick(texts);
        }

        /// <summary>Les entrées sont repoussées quand la langue du jeu change et à chaque
        /// montage de GameManager.</summary>
        private static void EnsureInstalled()
        {
            // The flag is shared across mods, so the handlers are attached once per process even
            // when several mods call Add.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null)
                return;
            AppDomain.CurrentDomain.SetData(InstalledKey, true);

            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged += _ => TryPush();
            On.GameManager.Spawned += (orig, self) =>
            {
                orig(self);
                TryPush();
            };
        }

        private static void TryPush()
        {
            try
            {
                // Any failure here is caught below and only logged; the next locale change or
                // GameManager spawn pushes again.
                var table = LocalizationSettings.StringDatabase
                    .GetTable((TableReference)"UI Text");
                if (table == null)
                    return; // pas encore montée : on réessaiera plus tard

                foreach (var pair in Entries())
                {
                    var value = Pick(pair.Value);
                    var entry = table.GetEntry(pair.Key);
                    // Existing entries are overwritten so a language switch replaces the previous
                    // text.
                    if (entry != null) entry.Value = value;
                    else table.AddEntry(pair.Key, value);
                }
            }
            catch (Exception e)
            {
                // Normal au tout premier passage si la localisation n'est pas encore
                // prête : on réessaiera au prochain changement de langue.
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + e.Message);
            }
        }

        /// <summary>Choisit la traduction dans l'ordre des colonnes, retombe sur l'anglais
        /// si la langue de l'entrée n'était pas renseignée, puis sur le français.</summary>
        public static string Text(string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        private static string Pick(string[] texts)
        {
            var index = Array.IndexOf(Languages, Language);
            // Entries shorter than the language's column count as missing and fall back.
            var chosen = index >= 0 && index < texts.Length ? texts[index] : null;

            if (string.IsNullOrEmpty(chosen))
                chosen = texts[1]; // l'anglais

            if (!string.IsNullOrEmpty(chosen))
                return chosen;

            // May still be null or empty when both French and English are.
            return texts[0]; // repli ultime : le français
        }

        public static bool IsFrench()
        {
            return Language == "fr";
        }

        /// <summary>Les entrées sont rangées dans l'AppDomain : tous les mods qui embarquent
        /// ce fichier partagent la même table.</summary>
        private static Dictionary<string, string[]> Entries()
        {
            // Dictionary types from different mods only match if they load the same assembly
            // types; otherwise the cast fails and a fresh table replaces the stored one.
            var shared = AppDomain.CurrentDomain.GetData(EntriesKey) as Dictionary<string, string[]>;
            if (shared != null)
                return shared;

            var fresh = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, fresh);
            return fresh;
        }
    }
}
