using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace LycansMods.Shared
{
    /// <summary>
    /// Registre centralisé des langues proposées par les mods de ce dépôt.
    ///
    /// La liste qui compte est <see cref="Languages"/> : les six langues proposées.
    /// Toutes les traductions doivent être fournies dans l'ordre
    /// français, anglais, allemand, espagnol, turc et italien.
    /// </summary>
    public static class Translations
    {
        /// <summary>
        /// The order must match the text arrays built in Add and Text, because Pick uses a
        /// language's position here as its index into those arrays. Reordering this list would show
        /// every text in the wrong language.
        /// </summary>
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };

        public static readonly string[] LanguageNames =
        {
            "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano"
        };

        /// <summary>
        /// These values are kept as AppDomain data rather than static fields. AppDomain data is
        /// shared by every assembly in the process, so each copy of this class built into a
        /// different mod sees the same entries, language choice and install flag.
        /// </summary>
        private const string EntriesKey = "lycans.mods.translations.entries6";
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language";
        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>
        /// Enregistre (ou remplace) une clé dans le tableau <c>UI Text</c> de la
        /// localisation. Un texte vide pour une langue retombe sur l'anglais, puis
        /// sur le français.
        /// </summary>
        public static void Add(string key, string fr, string en, string de = null, string es = null, string tr = null, string it = null)
        {
            // Adding an existing key replaces all six texts. Languages that are not given are
            // stored as null and resolved by Pick.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            TryPush();
        }

        /// <summary>Texte enregistré pour <paramref name="key"/> dans la langue choisie, ou la clé telle quelle si elle est inconnue.</summary>
        public static string Get(string key)
        {
            // An unknown key is returned as is, so a missing registration shows up on screen as
            // the raw key.
            if (!Entries().TryGetValue(key, out var texts))
                return key;
            return Pick(texts);
        }

        /// <summary>Texte propre d'un mod dans la langue choisie.</summary>
        public static string Text(string fr, string en, string de = null, string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        /// <summary>
        /// Fallback order is the chosen language, then English (index 1), then French (index 0).
        /// For example, with "de" chosen and no German text, the English text is returned.
        /// </summary>
        private static string Pick(string[] texts)
        {
            // Chaque texte est dans l'ordre français, anglais, allemand, espagnol,
            // turc, italien.
            int index = Array.IndexOf(Languages, Language);
            // Language only ever returns a code from Languages. The bounds test still yields null
            // for a shorter array, which then falls back.
            string text = index >= 0 && index < texts.Length ? texts[index] : null;
            if (string.IsNullOrEmpty(text))
                text = texts[1];
            // Sans traduction turque ou italienne, plutôt l'anglais que le français.
            if (string.IsNullOrEmpty(text))
                text = texts[0];
            return text;
        }

        public static bool IsFrench() => Language == "fr";

        /// <summary>Le choix du joueur : "auto" (langue du jeu) ou le code d'une des six langues.</summary>
        public static string Choice
        {
            get => AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto";
        }

        /// <summary>Langue effective, du choix du joueur à défaut de la langue du jeu.</summary>
        public static string Language
        {
            get
            {
                string choice = Choice;
                // A stored code that is not one of the six is treated the same as "auto".
                if (Array.IndexOf(Languages, choice) >= 0)
                    return choice;

                // « auto » : le français si le jeu est en français (voir GameLocale),
                // sinon la langue du système, puis l'anglais.
                string game = GameLocale();
                // GameLocale returns "" on failure, which never matches "fr", so the system
                // language decides. Regional codes such as "fr-CA" still give French.
                if (game.StartsWith("fr", StringComparison.OrdinalIgnoreCase))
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

        /// <summary>Applique un changement venu du panel de configuration du jeu.</summary>
        public static void SetLanguage(string choice)
        {
            // Null or empty resets the choice to "auto". The save action receives the normalized
            // value before the texts are pushed again.
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// <summary>
        /// Publie la langue choisie au départ et l'action <paramref name="save"/>,
        /// appelée à chaque changement de langue (voir <see cref="SetLanguage"/>).
        /// </summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            // Unlike SetLanguage, this does not call save, so the initial value is not written
            // back.
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        /// <summary>
        /// Code de langue du menu Languages du jeu (« fr », « en »...).
        /// Vide si aucune langue n'est encore choisie.
        /// </summary>
        private static string GameLocale()
        {
            try
            {
                // Localization may not be initialised yet. Any failure yields "" instead of an
                // exception.
                return LocalizationSettings.SelectedLocale?.Identifier.Code ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static void EnsureInstalled()
        {
            // Handlers are installed once per process, by whichever mod calls Add first. Without
            // this flag, each Add would attach another pair of handlers.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null)
                return;
            AppDomain.CurrentDomain.SetData(InstalledKey, true);

            // Les textes sont repoussés quand la langue du jeu change et à l'apparition du GameManager.
            LocalizationSettings.SelectedLocaleChanged += _ => TryPush();
            On.GameManager.Spawned += (orig, self) =>
            {
                // orig runs first so the GameManager has finished spawning before texts are
                // pushed.
                orig(self);
                TryPush();
            };
        }

        /// <summary>
        /// Failures are only logged. The push is retried when the locale changes or a GameManager
        /// spawns.
        /// </summary>
        private static void TryPush()
        {
            try
            {
                // Met à jour les entrées existantes de la table « UI Text » et ajoute les manquantes.
                var table = LocalizationSettings.StringDatabase.GetTable("UI Text");
                if (table == null)
                    return;

                foreach (var pair in Entries())
                {
                    string text = Pick(pair.Value);
                    var entry = table.GetEntry(pair.Key);
                    // Existing entries are overwritten, so a key that matches one of the game's
                    // own keys replaces the game's text.
                    if (entry != null)
                    {
                        entry.Value = text;
                    }
                    else
                    {
                        table.AddEntry(pair.Key,text);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + ex.Message);
            }
        }

        /// <summary>
        /// The dictionary is created on first use and then shared through AppDomain data.
        /// </summary>
        private static Dictionary<string, string[]> Entries()
        {
            if (AppDomain.CurrentDomain.GetData(EntriesKey) is Dictionary<string, string[]> entries)
                return entries;
            entries = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, entries);
            return entries;
        }
    }
}
