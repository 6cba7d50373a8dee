using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// i18n partagée : textes en 6 langues par clé, poussés dans la table « UI Text » du jeu.
    /// </summary>
    public static class Translations
    {
        /// <summary>
        /// The "6" suffix separates these keys from any registry layout with a different language
        /// count.
        /// </summary>
        private const string EntriesKey = "lycans.mods.translations.entries6";
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language";
        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>Traductions 6 langues (fr en/de/es/tr/it) ; un texte vide retombe sur anglais puis français.</summary>
        public static void Add(
            string key,
            string fr,
            string en,
            string de = null,
            string es = null,
            string tr = null,
            string it = null)
        {
            // Array order must match Languages: fr, en, de, es, tr, it. Re-adding a key replaces
            // its texts.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            TryPush();
        }

        /// <summary>Texte de la langue choisie pour une clé (la clé elle-même si inconnue).</summary>
        public static string Get(string key)
        {
            string[] texts;
            // An unknown key returns the key itself, so missing translations show up visibly
            // rather than as empty text.
            return Entries().TryGetValue(key, out texts) ? Pick(texts) : key;
        }

        /// <summary>Texte inline 6 langues (fr en [de es tr it], vides retombent sur anglais puis français).</summary>
        public static string Text(string fr, string en, string de = null, string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        /// <summary>Texte de la langue demandée, repli anglais puis français.</summary>
        private static string Pick(string[] texts)
        {
            // Language is always one of Languages here, so index is 0..5; the bounds check also
            // covers arrays shorter than six.
            int index = Array.IndexOf(Languages, Language);
            string wanted = index >= 0 && index < texts.Length ? texts[index] : null;
            if (string.IsNullOrEmpty(wanted))
            {
                // Fallback order is wanted language, then English, then French; for example German
                // null with English "Open" gives "Open".
                wanted = texts[1]; // repli anglais
            }

            return string.IsNullOrEmpty(wanted) ? texts[0] : wanted;
        }

        /// <summary>Vrai si la langue effective est le français.</summary>
        public static bool IsFrench()
        {
            return Language == "fr";
        }

        // 6 langues : fr, en, de, es, tr, it.
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };
        public static readonly string[] LanguageNames = { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

        /// <summary>Choix du joueur : "auto" ou un code de <see cref="Languages"/>.</summary>
        public static string Choice
        {
            get { return AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto"; }
        }

        /// <summary>Langue effective : le choix, sinon français si le jeu est en français, sinon la langue du système (anglais par défaut).</summary>
        public static string Language
        {
            get
            {
                string choice = Choice;
                // An explicit choice wins only when it is a known code; "auto" or an unknown value
                // falls through to detection.
                if (Array.IndexOf(Languages, choice) >= 0) return choice;
                string locale = GameLocale();
                // A French game locale overrides the system language, so a French game on a German
                // system shows French.
                if (locale.StartsWith("fr", StringComparison.OrdinalIgnoreCase)) return "fr";
                switch (UnityEngine.Application.systemLanguage)
                {
                    case UnityEngine.SystemLanguage.German: return "de";
                    case UnityEngine.SystemLanguage.Spanish: return "es";
                    case UnityEngine.SystemLanguage.Turkish: return "tr";
                    case UnityEngine.SystemLanguage.Italian: return "it";
                    default: return "en"; // anglais plutôt que français par défaut
                }
            }
        }

        public static void SetLanguage(string choice)
        {
            // Null or empty is stored as "auto"; the saved-setting callback receives the
            // normalized value, then the table is refreshed.
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// <summary>Publie le choix enregistré et son callback de sauvegarde.</summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            // The save callback is set before the choice so a later SetLanguage can persist;
            // initial is normalized like SetLanguage.
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        /// <summary>Code de la locale active du jeu, "" si indispo.</summary>
        private static string GameLocale()
        {
            try
            {
                // Localization may not be initialised yet; any failure is treated as no locale,
                // which falls through to the system language.
                return UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static void EnsureInstalled()
        {
            // The flag lives in AppDomain data, so the event handlers are attached once across all
            // assemblies that share this file.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null)
            {
                return;
            }

            AppDomain.CurrentDomain.SetData(InstalledKey, true);
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged +=
                _ => TryPush();
            // Pushing after the original Spawned runs retries entries added before the string
            // table existed.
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
                // Pushes every entry in the current language; existing entries are overwritten so
                // a language change takes effect.
                UnityEngine.Localization.Tables.StringTable table = UnityEngine.Localization.Settings
                    .LocalizationSettings.StringDatabase.GetTable("UI Text");
                if (table == null)
                {
                    return; // base de strings non prête — le prochain Spawned repasse
                }

                foreach (KeyValuePair<string, string[]> pair in Entries())
                {
                    string text = Pick(pair.Value);
                    UnityEngine.Localization.Tables.StringTableEntry entry = table.GetEntry(pair.Key);
                    if (entry != null)
                    {
                        entry.Value = text;
                    }
                    else
                    {
                        table.AddEntry(pair.Key, text);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is only logged; the next locale change or spawn pushes again.
                Log.Warning($"[Translations] Table « UI Text » pas encore prête : {e.Message}");
            }
        }

        private static Dictionary<string, string[]> Entries()
        {
            Dictionary<string, string[]> existing =
                AppDomain.CurrentDomain.GetData(EntriesKey) as Dictionary<string, string[]>;
            if (existing != null)
            {
                return existing;
            }

            // Not thread safe: two first callers at once could each create a dictionary and one
            // set of entries would be lost.
            Dictionary<string, string[]> created = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, created);
            return created;
        }
    }
}
