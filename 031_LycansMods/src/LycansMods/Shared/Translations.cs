using System;
using System.Collections.Generic;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace LycansMods.Shared {
    /// <summary>
    /// Traductions partagées entre les mods. Texte en français, puis versions de repli en
    /// anglais, allemand, espagnol, turc et italien. La langue suit le jeu, avec une surcharge
    /// possible mémorisée dans le domaine d'application. La table « UI Text » appartient au jeu :
    /// on y ajoute nos entrées, on ne la remplace pas.
    /// </summary>
    public static class Translations {
        /// <summary>
        /// Entries live in the AppDomain, not a static field, so every mod that links its own copy
        /// of this class shares one dictionary.
        /// </summary>
        private const string EntriesKey = "lycans.mods.translations.entries6";
        /// <summary>
        /// Set once per AppDomain so the locale and spawn hooks are attached a single time however
        /// many mods call Add.
        /// </summary>
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language";
        /// <summary>
        /// Holds the save callback of the mods panel; SetLanguage invokes it so the choice is
        /// persisted.
        /// </summary>
        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>
        /// Order matters: Pick indexes each text array by a language's position here, and index 1
        /// must stay English for the fallback.
        /// </summary>
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };
        public static readonly string[] LanguageNames = { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

        /// <summary>
        /// Adding the same key again replaces its texts. The table is refreshed at once so a late
        /// Add still shows up.
        /// </summary>
        public static void Add(string key, string fr, string en, string de = null, string es = null, string tr = null, string it = null) {
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            TryPush();
        }

        /// <summary>
        /// An unknown key comes back unchanged, so a missing translation shows its key rather than
        /// failing.
        /// </summary>
        public static string Get(string key) => Entries().TryGetValue(key, out var texts) ? Pick(texts) : key;

        public static string Text(string fr, string en, string de = null, string es = null, string tr = null, string it = null)
            => Pick(new[] { fr, en, de, es, tr, it });

        /// <summary>
        /// Order of fallback: chosen language, then English, then French. For example Language "tr"
        /// with a null Turkish text gives the English one.
        /// </summary>
        static string Pick(string[] texts) {
            int i = Array.IndexOf(Languages, Language);
            string t = i >= 0 && i < texts.Length ? texts[i] : null;
            if (string.IsNullOrEmpty(t)) t = texts[1]; // anglais en repli
            // French is the last resort even if it is empty, so the result may be null or empty
            // only when French itself is.
            return string.IsNullOrEmpty(t) ? texts[0] : t;
        }

        public static bool IsFrench() => Language == "fr";

        /// <summary>Surcharge choisie : "auto" ou une autre langue.</summary>
        public static string Choice
            => AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto";

        public static string Language {
            get {
                string choice = Choice;
                // A recognised override wins. "auto" or any unknown code goes on to detection.
                if (Array.IndexOf(Languages, choice) >= 0) return choice;

                // "auto" suit d'abord la langue du jeu, puis celle du système.
                if (GameLocale().StartsWith("fr", StringComparison.OrdinalIgnoreCase)) return "fr";
                switch (UnityEngine.Application.systemLanguage) {
                    case UnityEngine.SystemLanguage.German: return "de";
                    case UnityEngine.SystemLanguage.Spanish: return "es";
                    case UnityEngine.SystemLanguage.Turkish: return "tr";
                    case UnityEngine.SystemLanguage.Italian: return "it";
                    default: return "en";
                }
            }
        }

        /// <summary>Fixe la langue. "auto" (ou toute langue non reconnue) suit le jeu.</summary>
        public static void SetLanguage(string choice) {
            // Null or empty is stored as "auto", so Choice never hands back an empty string.
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// <summary>Branche le champ « Langue » du panel des mods sur ce réglage partagé.</summary>
        public static void PublishLanguageSetting(string initial, Action<string> save) {
            // The setter is stored before the value, and SetLanguage later reuses it. Calling this
            // again replaces the previous callback.
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        static string GameLocale() {
            // Localization may not be initialised yet; an empty code then means "not French"
            // instead of an exception.
            try { return LocalizationSettings.SelectedLocale?.Identifier.Code ?? ""; } catch { return ""; }
        }

        static void EnsureInstalled() {
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null) return;
            AppDomain.CurrentDomain.SetData(InstalledKey, true);
            // The game locale can change or its table can be reloaded, so entries are pushed again
            // after each locale change and each GameManager spawn.
            LocalizationSettings.SelectedLocaleChanged += _ => TryPush();
            On.GameManager.Spawned += (orig, self) => { orig(self); TryPush(); };
        }

        /// <summary>
        /// Best effort: it may run before the table exists, and later hooks retry. Existing entries
        /// are overwritten, so the game's own keys with the same name would be replaced.
        /// </summary>
        static void TryPush() {
            try {
                var table = LocalizationSettings.StringDatabase.GetTable("UI Text");
                if (table == null) return;
                foreach (var kv in Entries()) {
                    var text = Pick(kv.Value);
                    var entry = table.GetEntry(kv.Key);
                    if (entry != null) entry.Value = text;
                    else table.AddEntry(kv.Key, text);
                }
            } catch (Exception e) {
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + e.Message);
            }
        }

        /// <summary>
        /// Something else stored under this key with another type is replaced by a fresh
        /// dictionary.
        /// </summary>
        static Dictionary<string, string[]> Entries() {
            object e = AppDomain.CurrentDomain.GetData(EntriesKey);
            if (e is Dictionary<string, string[]> d) return d;
            d = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, d);
            return d;
        }
    }
}
