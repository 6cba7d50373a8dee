using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    /// <summary>
    /// Système de traduction partagé par tous les mods. Les textes sont rangés dans
    /// l'AppDomain, puis poussés dans la table « UI Text » du jeu, dans la langue courante.
    /// Ils sont poussés de nouveau à chaque changement de langue et à chaque apparition du
    /// GameManager.
    /// </summary>
    public static class Translations
    {
        /// <summary>
        /// Entries and flags live in AppDomain data, so every mod assembly that compiles in its own
        /// copy of this class still shares one dictionary and installs the hooks only once.
        /// </summary>
        private const string EntriesKey = "lycans.mods.translations.entries6";
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language";
        private const string SetterKey = "lycans.mods.translations.languagesetter";
        /// <summary>
        /// Dans CET ordre : c'est celui des arguments de <see cref="Add"/> et de <see cref="Text"/>.
        /// </summary>
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };
        public static readonly string[] LanguageNames =
        { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

        /// <summary>
        /// Ajoute une chaîne.
        /// </summary>
        public static void Add(string key, string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            // A second Add with the same key replaces the earlier texts; array slots follow the
            // order of Languages, so index 1 must stay English for the fallback in Pick.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            // Hooks are set up on the first Add so later locale changes and GameManager spawns
            // push the texts again.
            EnsureInstalled();
            TryPush();
        }

        /// <summary>
        /// Choix du joueur (<c>auto</c>/<c>fr</c>/…).
        /// </summary>
        public static string Choice
        {
            get
            {
                return AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto";
            }
        }
        /// <summary>La langue réellement utilisée.</summary>
        public static string Language
        {
            get
            {
                string choice = Choice;
                // An explicit choice wins only if it is one of the known codes; "auto" or an
                // unknown code falls through to detection.
                if (Array.IndexOf(Languages, choice) >= 0)
                {
                    return choice;
                }
                // auto : le français si le jeu est en français, sinon la langue de l'OS.
                if (GameLocale().StartsWith("fr", StringComparison.OrdinalIgnoreCase))
                {
                    return "fr";
                }
                switch (Application.systemLanguage)
                {
                    case SystemLanguage.German: return "de";
                    case SystemLanguage.Spanish: return "es";
                    case SystemLanguage.Turkish: return "tr";
                    case SystemLanguage.Italian: return "it";
                }
                return "en";
            }
        }

        /// <summary>
        /// Le texte dans la langue voulue. Repli : l'anglais, puis le français ; le nom de la
        /// clé si elle est inconnue.
        /// </summary>
        public static string Get(string key)
        {
            string[] texts;
            // An unknown key comes back as itself, so a missing text shows its key rather than
            // failing.
            return Entries().TryGetValue(key, out texts) ? Pick(texts) : key;
        }
        /// <summary>
        /// Choix en ligne, sans passer par une table — pour un court texte propre au mod.
        /// </summary>
        public static string Text(string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        /// <summary>
        /// Change la langue choisie, prévient le sélecteur publié et pousse de nouveau les textes.
        /// </summary>
        public static void SetLanguage(string choice)
        {
            AppDomain.CurrentDomain.SetData(OverrideKey,
                string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// <summary>
        /// Publie dans l'AppDomain, pour tous les mods, le sélecteur de langue et le choix initial.
        /// </summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        /// <summary>
        /// Any exception while reading the selected locale yields an empty string, which never
        /// matches "fr".
        /// </summary>
        private static string GameLocale()
        {
            try
            {
                Locale current = LocalizationSettings.SelectedLocale;
                return current?.Identifier.Code ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static void EnsureInstalled()
        {
            // Only a non-null flag counts, so the hooks are subscribed once per AppDomain however
            // many mods call Add.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null)
            {
                return;
            }
            AppDomain.CurrentDomain.SetData(InstalledKey, true);

            LocalizationSettings.SelectedLocaleChanged += _ => TryPush();
            // orig runs first so the game has loaded its own tables before the texts are written
            // into them.
            On.GameManager.Spawned += (orig, self) => { orig(self); TryPush(); };
        }

        private static void TryPush()
        {
            try
            {
                // Only the table of the currently selected locale is filled; another locale gets
                // its texts on the next locale change.
                StringTable table = LocalizationSettings.StringDatabase.GetTable("UI Text");
                if (table == null)
                {
                    return;
                }
                foreach (KeyValuePair<string, string[]> entry in Entries())
                {
                    string text = Pick(entry.Value);
                    StringTableEntry existing = table.GetEntry(entry.Key);
                    // Existing entries are overwritten in place, so a language switch replaces
                    // game or earlier texts under the same key.
                    if (existing != null)
                    {
                        existing.Value = text;
                    }
                    else
                    {
                        table.AddEntry(entry.Key, text);
                    }
                }
            }
            catch (Exception ex)
            {
                // Pas encore chargée : SelectedLocaleChanged et le premier GameManager.Spawned
                // repasseront.
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + ex.Message);
            }
        }

        /// <summary>
        /// Texts are tried in order: the chosen language, then English, then French; with "de" and
        /// de null or empty the English text is returned, and if that is empty too, the French one,
        /// even when it is null.
        /// </summary>
        private static string Pick(string[] texts)
        {
            string chosen = Array.IndexOf(Languages, Language) is int index
                            && index >= 0 && index < texts.Length ? texts[index] : null;
            if (string.IsNullOrEmpty(chosen))
            {
                chosen = texts[1];
            }
            if (!string.IsNullOrEmpty(chosen))
            {
                return chosen;
            }
            return texts[0];
        }
        /// <summary>
        /// True quand la langue retenue est le français — pour un court texte inline,
        /// sans toucher aux tables.
        /// </summary>
        public static bool IsFrench()
        {
            return Language == "fr";
        }

        /// <summary>
        /// Created on first use and stored at once, so the first caller in any assembly fixes the
        /// instance everyone shares.
        /// </summary>
        private static Dictionary<string, string[]> Entries()
        {
            if (AppDomain.CurrentDomain.GetData(EntriesKey) is Dictionary<string, string[]> existing)
            {
                return existing;
            }
            var created = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, created);
            return created;
        }
    }
}
