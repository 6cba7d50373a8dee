using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    /// <summary>
    /// Mod-added texts, translated to the chosen language and published into
    /// the game's "UI Text" String Table, so native UI can look them up by key
    /// like every vanilla text.
    /// </summary>
    public static class Translations
    {
        // [fr, en, de, es, tr, it]
        private const string EntriesKey = "lycans.mods.translations.entries6";
        /// <summary>
        /// The "6" suffix matches the six-language array layout; tables under older keys with fewer
        /// slots are not read.
        /// </summary>
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language";
        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>
        /// Order must match the slots in Add and the entry arrays: index 1 is the English fallback,
        /// index 0 the French.
        /// </summary>
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };
        public static readonly string[] LanguageNames = { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

        public static void Add(string key, string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            // Adding again under the same key replaces all six texts and pushes them to the table
            // at once.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            TryPush();
        }

        /// <summary>Le texte pour une clé déjà enregistrée dans la langue du jeu (la clé elle-même sinon).</summary>
        public static string Get(string key)
        {
            string[] texts;
            // An unknown key is returned as is, so a missing translation shows the key instead of
            // failing.
            return !Entries().TryGetValue(key, out texts) ? key : Pick(texts);
        }

        /// <summary>Texte inline, dans la langue du jeu ; retombe sur l'anglais, puis le FR.</summary>
        public static string Text(string fr, string en, string de = null, string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        private static string Pick(string[] texts)
        {
            int i = Array.IndexOf(Languages, Language);
            string text = i >= 0 && i < texts.Length ? texts[i] : null;
            // Empty strings count as missing too; example: Italian chosen with only fr and en
            // given shows the English text.
            if (string.IsNullOrEmpty(text)) text = texts[1]; // anglais
            return string.IsNullOrEmpty(text) ? texts[0] : text; // à défaut, le français
        }

        public static bool IsFrench() { return Language == "fr"; }

        /// <summary>Le choix de langue (« auto » ou l'un des codes de <see cref="Languages"/>).</summary>
        public static string Choice
        {
            get
            {
                return (AppDomain.CurrentDomain.GetData(OverrideKey) as string) ?? "auto";
            }
        }

        /// <summary>La langue résolue : le choix du panneau, sinon le français du jeu, sinon celle du système.</summary>
        public static string Language
        {
            get
            {
                string chosen = Choice;
                // An unknown code such as "auto" falls through to the game locale, then to the
                // system language.
                if (Array.IndexOf(Languages, chosen) >= 0) return chosen;
                // Only French is taken from the game locale; any other game language falls back to
                // the system language.
                if (GameLocale().StartsWith("fr", StringComparison.OrdinalIgnoreCase)) return "fr";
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

        /// <summary>Choix depuis le panneau : « auto » suit le jeu, puis le système.</summary>
        public static void SetLanguage(string choice)
        {
            // Null or empty is stored as "auto"; any other string is stored even if it is not a
            // known code, and then acts like "auto".
            AppDomain.CurrentDomain.SetData(OverrideKey,
                string.IsNullOrEmpty(choice) ? "auto" : choice);
            Action<string> save = AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>;
            // The save action receives the normalised value, never null.
            if (save != null) save(Choice);
            TryPush();
        }

        /// <summary>
        /// Publie le réglage de langue : sa valeur initiale et l'action qui
        /// l'enregistre à chaque changement de langue.
        /// </summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            // The save action is stored before the value, and this call does not invoke it, so the
            // initial value is not saved back.
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey,
                string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        private static string GameLocale()
        {
            try
            {
                // Any failure or an unselected locale gives "", so StartsWith above is never
                // called on null.
                return UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale
                    ?.Identifier.Code ?? "";
            }
            catch { return ""; }
        }

        private static void EnsureInstalled()
        {
            // AppDomain flag so only the first of several mods subscribes; without it each mod
            // would push the table again on every event.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null) return;
            AppDomain.CurrentDomain.SetData(InstalledKey, true);
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged +=
                delegate(UnityEngine.Localization.Locale locale) { TryPush(); };
            On.GameManager.Spawned += delegate(On.GameManager.orig_Spawned orig, GameManager self)
            {
                // The original Spawned runs first so the string table exists before pushing.
                orig(self);
                TryPush();
            };
        }

        private static void TryPush()
        {
            try
            {
                StringTable table = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase
                    .GetTable("UI Text", null);
                // Before localisation has loaded there is no table; texts are pushed later by the
                // locale-change or spawn hooks.
                if (table == null) return;
                foreach (KeyValuePair<string, string[]> entry in Entries())
                {
                    string text = Pick(entry.Value);
                    StringTableEntry existing = table.GetEntry(entry.Key);
                    // Existing entries are updated in place so UI showing a key already loaded
                    // picks up the new language.
                    if (existing != null) existing.Value = text;
                    else table.AddEntry(entry.Key, text);
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; a later push retries the whole table.
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + e.Message);
            }
        }

        private static Dictionary<string, string[]> Entries()
        {
            Dictionary<string, string[]> table =
                AppDomain.CurrentDomain.GetData(EntriesKey) as Dictionary<string, string[]>;
            if (table == null)
            {
                table = new Dictionary<string, string[]>();
                AppDomain.CurrentDomain.SetData(EntriesKey, table);
            }
            return table;
        }
    }
}
