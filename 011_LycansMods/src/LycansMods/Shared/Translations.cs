/*
 * Keeps mod translations and the language choice in AppDomain data slots rather than static
 * fields, so the state is shared across the AppDomain. Add stores a six-language row under a key,
 * installs the refresh hooks once, and pushes every row into the game's "UI Text" string table.
 * Get and Text return one string for the current language. That language is resolved from the
 * player's choice, then a French game locale, then the system language, with English as the
 * default. Pushes run again on locale change and whenever GameManager spawns, because the table
 * may not exist earlier.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    public static class Translations
    {
        /// <summary>
        /// The four constants name AppDomain data slots: the entry table, the install flag, the
        /// player's language choice and the save callback.
        /// </summary>
        private const string EntriesKey = "lycans.mods.translations.entries6";
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language";
        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>
        /// Order matters: Add and Text build rows in this order, and Pick indexes rows by a code's
        /// position here, so index 0 is French and index 1 is English. LanguageNames follows the
        /// same order.
        /// </summary>
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };
        public static readonly string[] LanguageNames =
        {
            "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano",
        };

        public static void Add(
            string key,
            string fr,
            string en,
            string de = null,
            string es = null,
            string tr = null,
            string it = null)
        {
            // Adding an existing key replaces its whole row. Languages that are not given stay
            // null and fall back in Pick.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            // Pushes every stored entry, not only the new one. It does nothing until the "UI Text"
            // table exists.
            TryPush();
        }

        public static string Get(string key)
        {
            // An unknown key is returned as-is, so a missing translation shows the key.
            return Entries().TryGetValue(key, out string[] texts) ? Pick(texts) : key;
        }

        public static string Text(
            string fr,
            string en,
            string de = null,
            string es = null,
            string tr = null,
            string it = null)
        {
            // Builds a throwaway row and picks from it; nothing is stored or pushed.
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        /// <summary>Langue demandée, dans cet ordre — réglage du joueur, puis langue du jeu, puis système.</summary>
        public static string Language
        {
            get
            {
                // "auto" and any code not in Languages fall through, so a choice of "de" returns
                // "de" while "auto" or "xx" go on to the game locale.
                string choice = Choice;
                if (Array.IndexOf(Languages, choice) >= 0)
                {
                    return choice;
                }

                // Only French is taken from the game locale. A "de-DE" game locale on an English
                // system resolves to "en".
                if (GameLocale().StartsWith("fr", StringComparison.OrdinalIgnoreCase))
                {
                    return "fr";
                }

                switch (Application.systemLanguage)
                {
                    case SystemLanguage.German:
                        return "de";
                    case SystemLanguage.Spanish:
                        return "es";
                    case SystemLanguage.Turkish:
                        return "tr";
                    case SystemLanguage.Italian:
                        return "it";
                    default:
                        return "en";
                }
            }
        }

        public static bool IsFrench()
        {
            return Language == "fr";
        }

        /// <summary>Réglage choisi, « auto » par défaut.</summary>
        public static string Choice
        {
            // An empty slot, or one holding a non-string, reads as "auto".
            get { return AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto"; }
        }

        /// <summary>
        /// Nouvelle langue, « auto » pour suivre celle du jeu. Appel à l'exécution :
        /// les textes déjà affichés ne changent pas.
        /// </summary>
        public static void SetLanguage(string choice)
        {
            // A null or empty choice is stored as "auto". The saved callback, if one is published,
            // then receives the normalized choice.
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush(); // Une table « UI Text » déjà prête se met à jour sur-le-champ.
        }

        /// <summary>
        /// Publie le réglage de langue : <paramref name="save"/> reçoit « auto » ou un code de
        /// <see cref="Languages"/> pour être conservé, et <see cref="SetLanguage"/> relaie vers lui.
        /// </summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            // The callback is stored first. The initial value is written without calling it, so
            // loading a saved setting does not save it again.
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        private static string GameLocale()
        {
            try
            {
                // Any failure, or a missing selected locale, gives "", which never matches "fr".
                return LocalizationSettings.SelectedLocale?.Identifier.Code ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static void EnsureInstalled()
        {
            // The flag is set before the subscriptions, so each hook is added once per AppDomain
            // however many times Add runs.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null)
            {
                return;
            }

            AppDomain.CurrentDomain.SetData(InstalledKey, true);
            // A locale change re-pushes every entry, so "auto" rows follow the new game language.
            LocalizationSettings.SelectedLocaleChanged += _ => TryPush();
            // La table peut ne pas exister au démarrage du plugin : on retente à l'arrivée en partie.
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
                // Any failure in the lookup or the writes is caught below and logged as a warning,
                // and the next trigger tries again.
                StringTable table = LocalizationSettings.StringDatabase.GetTable("UI Text");
                if (table == null)
                {
                    return;
                }

                // Every entry is written on every push, so existing values are overwritten with
                // the pick for the current language.
                foreach (KeyValuePair<string, string[]> entry in Entries())
                {
                    string text = Pick(entry.Value);
                    StringTableEntry existing = table.GetEntry(entry.Key);
                    // GetEntry renvoie null tant que la clé n'existe pas.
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
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + ex.Message);
            }
        }

        /// <summary>
        /// Rows fall back from the chosen language to English, then to French. With language "de"
        /// and row {"Bonjour", "Hello", null, …}, index 2 is null, so "Hello" is returned. If
        /// English is also empty, texts[0] is returned even when it is null.
        /// </summary>
        private static string Pick(string[] texts)
        {
            int index = Array.IndexOf(Languages, Language);
            string text = index >= 0 && index < texts.Length ? texts[index] : null;
            if (string.IsNullOrEmpty(text))
            {
                text = texts[1]; // L'anglais, puis le français.
            }

            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }

            return texts[0];
        }

        /// <summary>
        /// Created lazily on first use. A slot holding any other type is replaced by a new, empty
        /// table.
        /// </summary>
        private static Dictionary<string, string[]> Entries()
        {
            return AppDomain.CurrentDomain.GetData(EntriesKey) is Dictionary<string, string[]> entries
                ? entries
                : NewEntries();
        }

        private static Dictionary<string, string[]> NewEntries()
        {
            var entries = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, entries);
            return entries;
        }
    }
}
