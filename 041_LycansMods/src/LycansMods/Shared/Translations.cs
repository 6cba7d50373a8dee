using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    /// <summary>
    /// Table de traductions partagée. Chaque mod enregistre
    /// ses propres clés dans la table « UI Text » du jeu.
    /// 
    /// Les mods s'installent les uns après les autres ; le champ partagé
    /// référence donc toujours la version la plus récente, et `Entries()`
    /// rend la table vivante du mod le plus récent — y compris aux
    /// entrées ajoutées par les anciens mods.
    /// </summary>
    public static class Translations
    {
        // Le dictionnaire vit dans le domaine d'application plutôt que
        // dans un champ statique : chaque mod embarque sa propre copie de
        // cette classe, et toutes doivent partager la même table et le
        // même choix de langue.
        private const string EntriesKey = "lycans.mods.translations.entries6";
        /// <summary>
        /// The "6" suffix is part of the shared key; copies of this class using a different suffix
        /// get a separate table and install flag.
        /// </summary>
        private const string InstalledKey = "lycans.mods.translations.installed6";
        /// <summary>
        /// Shared by every copy so one language choice applies to all mods; an absent value reads
        /// as "auto".
        /// </summary>
        private const string OverrideKey = "lycans.mods.translations.language";
        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>Langues proposées dans le menu Mods, dans l'ordre d'affichage.</summary>
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };

        /// <summary>Nom d'affichage de chaque langue proposée.</summary>
        public static readonly string[] LanguageNames = { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

        /// <summary>Enregistre les traductions d'une clé. Seules fr et en sont obligatoires.</summary>
        public static void Add(string key, string fr, string en, string de = null, string es = null, string tr = null, string it = null)
        {
            // Index order must match Languages: fr at 0, en at 1. Re-adding a key replaces its
            // texts.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            // Pushing on every Add makes a key visible in the game table as soon as it is
            // registered, if the table is ready.
            TryPush();
        }

        /// <summary>
        /// Texte d'une clé dans la langue choisie, ou la clé elle-même si
        /// elle n'est pas enregistrée.
        /// </summary>
        public static string Get(string key)
        {
            // Returning the key itself keeps a missing translation visible on screen instead of
            // blank.
            return Entries().TryGetValue(key, out var texts) ? Pick(texts) : key;
        }

        /// <summary>Texte correspondant à la langue active, avec repli lisible.</summary>
        public static string Text(string fr, string en, string de = null, string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        /// <summary>
        /// Falls back from the chosen language to English, then French. For example, with "tr"
        /// chosen and a null Turkish text, the English text is used.
        /// </summary>
        private static string Pick(string[] texts)
        {
            // An unknown language gives -1, which goes straight to the English fallback.
            int index = Array.IndexOf(Languages, Language);
            string text = index >= 0 && index < texts.Length ? texts[index] : null;
            if (string.IsNullOrEmpty(text)) text = texts[1];
            return string.IsNullOrEmpty(text) ? texts[0] : text;
        }

        /// <summary>Vrai si la langue affichée est le français. Conservé pour les anciens appels.</summary>
        public static bool IsFrench()
        {
            return Language == "fr";
        }

        // --- Choix de langue ---------------------------------------
        //
        // "auto" suit le jeu. Une langue explicite l'emporte toujours.

        /// <summary>Langue choisie : "auto", ou l'une de <see cref="Languages"/>.</summary>
        public static string Choice
        {
            get
            {
                // Any non-string stored under the shared key also reads as "auto".
                return AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto";
            }
        }

        /// <summary>Langue réellement affichée : le choix explicite, sinon le français si le jeu est en français, sinon la langue du système.</summary>
        public static string Language
        {
            get
            {
                string choice = Choice;
                // Only a code listed in Languages wins; "auto" or any other code falls through to
                // detection.
                if (Array.IndexOf(Languages, choice) >= 0) return choice;

                string gameLocale = GameLocale();
                // A French game locale beats the system language, so a French game on an English
                // system shows French.
                if (gameLocale.StartsWith("fr", StringComparison.OrdinalIgnoreCase)) return "fr";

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

        /// <summary>
        /// Choisit une langue pour tous les mods Lycans (ou "auto"), la transmet
        /// au réglage publié s'il existe et la pousse immédiatement dans la
        /// table du jeu.
        /// </summary>
        public static void SetLanguage(string choice)
        {
            // Null or empty is saved as "auto" so that Choice always gets a value.
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// <summary>
        /// Publie le réglage de langue : reçoit à la fois la valeur de départ
        /// et le setter à appeler quand le joueur change de langue.
        /// </summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            // The setter is published before the language is set, but it is not called here, so
            // the initial value is not written back.
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        /// <summary>Code de la locale gérée par le jeu, vide si indisponible.</summary>
        private static string GameLocale()
        {
            // The game localization may not be initialized yet; any failure counts as an unknown
            // locale.
            try { return LocalizationSettings.SelectedLocale?.Identifier.Code ?? ""; }
            catch { return ""; }
        }

        // --- Application -------------------------------------------

        private static void EnsureInstalled()
        {
            // The shared flag makes sure the hooks are attached once per domain, even when several
            // mod copies call this.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null) return;
            AppDomain.CurrentDomain.SetData(InstalledKey, true);

            // Changement de langue dans les réglages du jeu : on repousse
            // notre table aussitôt.
            LocalizationSettings.SelectedLocaleChanged += _ => TryPush();
            // À l'apparition du GameManager, on repousse nos entrées.
            On.GameManager.Spawned += (orig, self) =>
            {
                // The original Spawned runs first so the game's own table setup happens before our
                // entries are written.
                orig(self);
                TryPush();
            };
        }

        /// <summary>
        /// Écrit nos entrées dans la table UI Text du jeu.
        /// Best effort : si la table n'est pas prête, ce sera rejoué au
        /// prochain passage.
        /// </summary>
        private static void TryPush()
        {
            try
            {
                // The table lookup throws or returns null while localization is loading; both
                // cases leave the push for the next trigger.
                StringTable table = LocalizationSettings.StringDatabase.GetTable((TableReference)"UI Text");
                if (table == null) return;

                foreach (KeyValuePair<string, string[]> entry in Entries())
                {
                    // Each value is resolved in the current language, so a language change needs a
                    // full re-push.
                    string value = Pick(entry.Value);

                    StringTableEntry existing = table.GetEntry(entry.Key);
                    // An existing entry is overwritten so that switching languages replaces the
                    // old texts.
                    if (existing != null) existing.Value = value;
                    else table.AddEntry(entry.Key, value);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + ex.Message);
            }
        }

        private static Dictionary<string, string[]> Entries()
        {
            // Another copy of this class may already have stored the table; reusing it keeps all
            // mods on one dictionary.
            if (AppDomain.CurrentDomain.GetData(EntriesKey) is Dictionary<string, string[]> entries) return entries;
            entries = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, entries);
            return entries;
        }
    }
}
