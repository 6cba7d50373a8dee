using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    /// <summary>
    /// Traduction des libellés de mod affichés au jeu (cartes, mises en lumière,
    /// popups…). Les libellés sont poussés dans la table « UI Text » du jeu, dans la
    /// langue choisie par le joueur, sinon celle du jeu ou du système.
    /// </summary>
    public static class Translations
    {
        /// <summary>Stockage dans le <see cref="AppDomain"/> : le domaine d'application
        /// du jeu est partagé par tous les plugins, alors qu'un champ static ne le
        /// serait pas (chaque plugin a son propre assembly Shared).</summary>
        private const string EntriesKey = "lycans.mods.translations.entries6";

        /// <summary>
        /// Kept in the AppDomain like the entries, so only the first plugin to add a label hooks
        /// locale changes and game spawns; later copies of this class see the flag and skip it.
        /// </summary>
        private const string InstalledKey = "lycans.mods.translations.installed6";

        /// <summary>
        /// Ordre unique des colonnes de texte, partagé avec <see cref="LanguageNames"/>.
        /// </summary>
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };
        /// <summary>
        /// Must stay index-aligned with Languages; a settings list that pairs them by position
        /// shows the wrong name for a code if the two arrays drift.
        /// </summary>
        public static readonly string[] LanguageNames = { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

        /// <summary>
        /// Shared through the AppDomain so every plugin's copy reads the same choice; values are
        /// "auto" or a code from Languages.
        /// </summary>
        private const string OverrideKey = "lycans.mods.translations.language";

        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>Enregistre une entrée : clé de la table « UI Text » du jeu.</summary>
        /// <remarks>Sans texte dans une langue, on retombe sur l'anglais, lui-même
        /// de secours sur le français : une langue non renseignée ne montre donc jamais
        /// la clé brute.</remarks>
        public static void Add(string key, string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            // Column order follows Languages. A missing de/es/tr/it falls back to en here, and
            // Pick later falls back to fr if en is empty. Adding an existing key replaces its
            // texts.
            Entries()[key] = new[] { fr, en, de ?? en, es ?? en, tr ?? en, it ?? en };
            EnsureInstalled();
            TryPush();
        }

        /// <summary>Texte de la clé dans la <see cref="Language"/> active.</summary>
        public static string Get(string key)
        {
            // An unregistered key comes back unchanged, so a caller sees the raw key rather than
            // null.
            return Entries().TryGetValue(key, out var texts) ? Pick(texts) : key;
        }

        /// <summary>Le bon texte quand une seule chaîne va au réseau : aux autres
        /// joueurs on envoie celle de la langue du JOUEUR LOCAL.</summary>
        public static string Text(string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            // Same columns and fallbacks as Add, but nothing is stored; only the local player's
            // language is picked.
            return Pick(new[] { fr, en, de ?? en, es ?? en, tr ?? en, it ?? en });
        }

        private static string Pick(string[] texts)
        {
            // Index into a column array built in Languages order; -1 if Language were ever outside
            // that list, which then uses the English column.
            int i = Array.IndexOf(Languages, Language);
            string t = i >= 0 && i < texts.Length ? texts[i] : null;
            if (string.IsNullOrEmpty(t))
            {
                // Empty or null text in the chosen language drops to English (column 1), then to
                // French (column 0) on the next line.
                t = texts[1];
            }
            return string.IsNullOrEmpty(t) ? texts[0] : t;
        }

        /// <summary>Vrai si la langue appliquée est le français.</summary>
        public static bool IsFrench()
        {
            return Language == "fr";
        }

        // ------------------------------------------------------------------ les boutons

        /// <summary>Ce qui est STOCKÉ : "auto" ou l'un des codes de <see cref="Languages"/>.
        /// Ce n'est pas forcément la langue utilisée.</summary>
        public static string Choice => AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto";

        /// <summary>Langue effectivement APPLIQUÉE : le choix explicite du joueur, sinon
        /// le français si le jeu est en français (<see cref="GameLocale"/>), sinon la
        /// langue du système, et l'anglais en dernier recours.</summary>
        public static string Language
        {
            get
            {
                string choice = Choice;
                // A stored value not in Languages, such as "auto" or an unknown code, is ignored
                // here and detection continues below.
                if (Array.IndexOf(Languages, choice) >= 0)
                {
                    return choice;
                }

                // The game locale only decides French; other game locales fall through to the
                // system language, so a German game on an English system gives "en".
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
                    default: return "en";
                }
            }
        }

        /// <summary>Change la langue des libellés du mod en direct.</summary>
        public static void SetLanguage(string choice)
        {
            // Null or empty is stored as "auto". Any other string is stored as is, even an unknown
            // code, which Language then treats like "auto".
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);

            // Le mod a publié un réglage (lui, pas nous) pour qu'il soit conservé.
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);

            TryPush();
        }

        /// <summary>Le mod qui porte le réglage de langue publie sa valeur initiale
        /// et de quoi la sauvegarder à chaque changement.</summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            // The setter is published before the value so a SetLanguage call that follows already
            // saves through it.
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        // ------------------------------------------------------------------ le jeu

        /// <summary>Code de la locale du jeu.</summary>
        private static string GameLocale()
        {
            try
            {
                // Empty when no locale is selected yet or the settings are unavailable, so
                // Language falls back to the system language.
                return UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static void EnsureInstalled()
        {
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null)
            {
                return;
            }
            // Set before subscribing so a reentrant call cannot add a second pair of handlers.
            AppDomain.CurrentDomain.SetData(InstalledKey, true);

            // Le jeu a changé de langue : on repousse les libellés sous la nouvelle locale.
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged += _ => TryPush();

            // Et on s'assure qu'ils sont là dès que le jeu lance réellement une partie :
            // au tout premier démarrage, la table « UI Text » peut encore être absente.
            On.GameManager.Spawned += (orig, self) =>
            {
                // orig runs first so the game has created its state before the labels are pushed.
                orig(self);
                TryPush();
            };
        }

        /// <summary>Pousse nos libellés dans la table « UI Text » du jeu : sans ça,
        /// « ROLE_ALCHEMIST » s'afficherait littéralement au lieu de « Alchimiste ».
        /// Sans effet si la table n'est pas encore prête (réessayé à chaque changement
        /// de langue, donc à l'entrée réelle dans une partie).</summary>
        private static void TryPush()
        {
            try
            {
                var table = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetTable("UI Text");
                // Table not loaded yet: nothing is written, and the next locale change or game
                // spawn tries again.
                if (table == null)
                {
                    return;
                }

                foreach (var kvp in Entries())
                {
                    // Texts are resolved in the mod's Language, not the game locale, so the mod's
                    // choice wins over the game setting.
                    string text = Pick(kvp.Value);
                    var entry = table.GetEntry(kvp.Key);
                    if (entry != null)
                    {
                        entry.Value = text;
                    }
                    else
                    {
                        table.AddEntry(kvp.Key, text);
                    }
                }
            }
            catch (Exception e)
            {
                // Réessai au prochain changement de langue ou au prochain démarrage de partie.
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + e.Message);
            }
        }

        private static Dictionary<string, string[]> Entries()
        {
            // The first call in the process creates and stores the shared dictionary; every plugin
            // then writes into that same instance.
            return AppDomain.CurrentDomain.GetData(EntriesKey) as Dictionary<string, string[]> ?? NewEntries();
        }

        private static Dictionary<string, string[]> NewEntries()
        {
            var entries = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, entries);
            return entries;
        }
    }
}
