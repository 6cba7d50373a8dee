using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    /// <summary>
    /// Textes du jeu via la VRAIE table de localisation du jeu (« UI Text »).
    ///
    /// Les entrées sont injectées en mémoire (StringTable.AddEntry) — aucun
    /// asset à fournir. La table est repoussée à chaque changement de langue
    /// et après chaque GameManager.Spawned.
    /// </summary>
    public static class Translations
    {
        /// <summary>
        /// These keys live in AppDomain data rather than static fields, so every assembly that
        /// carries its own copy of this class shares one entry table, one language choice and one
        /// hook installation.
        /// </summary>
        private const string EntriesKey = "lycans.mods.translations.entries6";
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language";
        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>Ajoute une clé. Les textes se passent directement dans l’appel.</summary>
        public static void Add(string key, string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            // Texts are stored in the order of Languages, so fr sits at index 0 and en at index 1.
            // A later Add with the same key replaces the texts.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            TryPush();
        }

        /// <summary>Le texte d’une clé pour la langue active.</summary>
        public static string Get(string key)
        {
            // An unknown key returns the key itself, so a missing entry still shows something
            // readable.
            if (!Entries().TryGetValue(key, out var texts)) return key;
            return Pick(texts);
        }

        /// <summary>Choix d’un texte en ligne, depuis la langue du jeu.</summary>
        public static string Text(string fr, string en, string de = null,
            string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        private static string Pick(string[] texts)
        {
            // The language's position in Languages is also its position in the texts array. For
            // example, "es" gives index 3.
            int index = System.Array.IndexOf(Languages, Language);
            string text = index >= 0 && index < texts.Length ? texts[index] : null;
            // An empty or missing translation falls back to English, then to French. Every array
            // built here has six slots, so indexes 0 and 1 always exist.
            if (string.IsNullOrEmpty(text)) text = texts[1]; // repli : anglais
            return string.IsNullOrEmpty(text) ? texts[0] : text;
        }

        /// <summary>Vrai si la langue effective est le français.</summary>
        public static bool IsFrench() => Language == "fr";

        /// <summary>Le choix brut : auto, ou l'un de <see cref="Languages"/>.</summary>
        public static string Choice
        {
            // When no language has been pinned or published, the choice reads as "auto".
            get { return AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto"; }
        }

        /// <summary>La langue effective (epinglee > jeu en français > systeme >
        /// anglais).</summary>
        public static string Language
        {
            get
            {
                string setting = Choice;
                // A pinned code wins only if it is one of Languages. Any other value, including
                // "auto", falls through to detection.
                if (System.Array.IndexOf(Languages, setting) >= 0) return setting;
                // A French game locale takes precedence over the system language, so a French game
                // shows French even on a German system.
                if (GameLocale().StartsWith("fr", System.StringComparison.OrdinalIgnoreCase)) return "fr";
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

        /// <summary>Epingle une langue (ou « auto »), la transmet a la
        /// sauvegarde publiee et repousse la table.</summary>
        public static void SetLanguage(string choice)
        {
            // An empty choice is stored as "auto". The published save callback, if one is set,
            // receives the normalised value.
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as System.Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// <summary>Publie la langue initiale et la sauvegarde a appeler a
        /// chaque changement. <paramref name="save"/> recoit « auto » ou un
        /// code de <see cref="Languages"/>.</summary>
        public static void PublishLanguageSetting(string initial, System.Action<string> save)
        {
            // The save callback is stored before the initial value, so a SetLanguage call that
            // follows can already persist.
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        /// <summary>La langue selectionnee du jeu, par son code.</summary>
        private static string GameLocale()
        {
            // Any failure or a missing locale yields an empty string, which matches no prefix and
            // leads to system-language detection.
            try { return LocalizationSettings.SelectedLocale?.Identifier.Code ?? ""; }
            catch { return ""; }
        }

        private static void EnsureInstalled()
        {
            // This flag makes the locale-change handler and the Spawned hook attach once per
            // AppDomain, even when several mods call Add.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null) return;
            AppDomain.CurrentDomain.SetData(InstalledKey, true);
            LocalizationSettings.SelectedLocaleChanged += _ => { TryPush(); };
            // On repousse juste apres chaque GameManager.Spawned.
            On.GameManager.Spawned += (orig, self) =>
            {
                // The original Spawned runs first, and only then are the entries pushed into the
                // table.
                orig(self);
                TryPush();
            };
        }

        private static void TryPush()
        {
            try
            {
                // The table may not be loaded yet. A null result or an exception just skips this
                // push, and the next language change or Spawned retries it.
                var table = LocalizationSettings.StringDatabase.GetTable("UI Text");
                if (table == null) return;
                foreach (var pair in Entries())
                {
                    string text = Pick(pair.Value);
                    var entry = table.GetEntry(pair.Key);
                    // Existing entries are overwritten with the text for the current language, so
                    // a language switch replaces every injected string.
                    if (entry != null) entry.Value = text;
                    else table.AddEntry(pair.Key, text);
                }
            }
            catch (System.Exception ex)
            {
                LycansMods.Shared.Log.Warning(
                    "[Translations] Table « UI Text » pas encore prête : " + ex.Message);
            }
        }

        private static System.Collections.Generic.Dictionary<string, string[]> Entries()
        {
            // The dictionary is created on first use and stored, so every later caller gets the
            // same instance.
            var dict = AppDomain.CurrentDomain.GetData(EntriesKey)
                as System.Collections.Generic.Dictionary<string, string[]>;
            if (dict != null) return dict;
            dict = new System.Collections.Generic.Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, dict);
            return dict;
        }

        /// <summary>Codes des langues prises en charge, dans l'ordre des textes.</summary>
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };

        /// <summary>Noms affichables des langues, dans le meme ordre.</summary>
        public static readonly string[] LanguageNames =
            { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };
    }
}
