using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    /// <summary>
    /// Traductions multilingues des mods, rangées dans le <b>String Table « UI Text »</b> du jeu.
    /// <para>
    /// Usage : <c>Translations.Add("CLE", "Français", "English", ...)</c> — ou
    /// <c>Translations.Text(fr, en, ...)</c> pour du texte posé en dur hors de la table.
    /// </para>
    /// </summary>
    public static class Translations
    {
        /// <summary>Codes des langues supportées.</summary>
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };

        /// <summary>Libellés des langues, dans l'ordre de <see cref="Languages"/>.</summary>
        public static readonly string[] LanguageNames = { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

        /// <summary>
        /// Entries, install flag, language choice and setter live in AppDomain data rather than
        /// static fields, so every mod carrying its own copy of this class shares one store; all
        /// copies must agree on these keys.
        /// </summary>
        private const string EntriesKey = "lycans.mods.translations.entries6";
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language";
        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>Enregistre une entrée et la pousse dans le String Table du jeu (sûr à tout moment).</summary>
        public static void Add(string key, string fr, string en, string de = null, string es = null, string tr = null, string it = null)
        {
            // Array order must match Languages; a later Add with the same key replaces the earlier
            // texts.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            // Pushing on each Add lets entries registered after the table loaded still reach it;
            // if the table is not ready, the hooks installed above retry later.
            TryPush();
        }

        /// <summary>Texte enregistré pour la clé dans la langue courante, ou la clé elle-même si elle est inconnue.</summary>
        public static string Get(string key)
        {
            string[] texts;
            return Entries().TryGetValue(key, out texts) ? Pick(texts) : key;
        }

        /// <summary>Texte multilingue pour un emplacement qui ne passe pas par la table.</summary>
        public static string Text(string fr, string en, string de = null, string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        /// <summary>Retombée si une langue n'a pas de traduction propre : anglais, puis français.</summary>
        private static string Pick(string[] texts)
        {
            // An unsupported language gives -1 and goes straight to the fallback; Text with only
            // fr and en still has six slots, so the bound check guards arrays built elsewhere.
            int i = Array.IndexOf(Languages, Language);
            string t = i >= 0 && i < texts.Length ? texts[i] : null;
            // English before French: with language "de" and texts {"Bonjour","Hello",null,...},
            // the result is "Hello".
            if (string.IsNullOrEmpty(t)) t = texts[1]; // anglais
            if (string.IsNullOrEmpty(t)) t = texts[0]; // français
            return t;
        }

        public static bool IsFrench()
        {
            return Language == "fr";
        }

        /// <summary>
        /// Préférence de langue : <c>"auto"</c> ou un code de <see cref="Languages"/>.
        /// </summary>
        public static string Choice
        {
            // Returns "auto" when nothing has been set or when the stored value is not a string.
            get { return AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto"; }
        }

        /// <summary>
        /// Langue courante (code de <see cref="Languages"/>) : le choix du joueur s'il est supporté,
        /// sinon le français si le jeu est en français, sinon la langue du système.
        /// </summary>
        public static string Language
        {
            get
            {
                string choice = Choice;
                // An explicit supported code wins; "auto" or an unknown code falls through to
                // detection.
                if (Array.IndexOf(Languages, choice) >= 0) return choice;

                string game = GameLocale();
                // The game locale only decides French; every other language comes from the system
                // language, defaulting to English.
                if (game.StartsWith("fr", StringComparison.OrdinalIgnoreCase)) return "fr";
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
        /// Enregistre un nouveau choix de langue, le relaie au setter publié et rafraîchit la table.
        /// </summary>
        public static void SetLanguage(string choice)
        {
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// <summary>
        /// Publie le setter de sauvegarde du choix de langue et pose le choix initial.
        /// </summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            // Setting the choice directly skips calling save, so the initial value is not written
            // back.
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        /// <summary>
        /// Code de la locale courante du jeu (« fr-FR », « de-DE »…), vide si elle est inconnue.
        /// </summary>
        private static string GameLocale()
        {
            try
            {
                Locale l = LocalizationSettings.SelectedLocale;
                // Empty rather than null keeps StartsWith in Language from throwing before a
                // locale is selected.
                return l?.Identifier.Code ?? "";
            }
            catch { return ""; }
        }

        /// <summary>Hooks de synchronisation, posés une seule fois par domaine.</summary>
        private static void EnsureInstalled()
        {
            // The flag is shared by all copies, so the locale and spawn hooks are attached only
            // once per domain no matter how many mods call Add.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null) return;
            AppDomain.CurrentDomain.SetData(InstalledKey, true);

            LocalizationSettings.SelectedLocaleChanged += delegate { TryPush(); };
            On.GameManager.Spawned += delegate (On.GameManager.orig_Spawned orig, GameManager self)
            {
                // The game's own spawn runs first so the table exists before entries are written
                // into it.
                orig.Invoke(self);
                TryPush();
            };
        }

        /// <summary>
        /// Écrit les entrées dans la table « UI Text ».
        /// </summary>
        private static void TryPush()
        {
            try
            {
                StringTable table = LocalizationSettings.StringDatabase.GetTable("UI Text") as StringTable;
                if (table == null) return;

                foreach (var e in Entries())
                {
                    string text = Pick(e.Value);
                    StringTableEntry existing = table.GetEntry(e.Key);
                    // Existing entries are overwritten, so a language change rewrites every
                    // registered text.
                    if (existing != null) existing.Value = text;
                    else table.AddEntry(e.Key, text);
                }
            }
            catch (Exception ex)
            {
                // Failure is logged and swallowed; the next locale change or spawn pushes again.
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + ex.Message);
            }
        }

        private static Dictionary<string, string[]> Entries()
        {
            var d = AppDomain.CurrentDomain.GetData(EntriesKey) as Dictionary<string, string[]>;
            if (d != null) return d;
            d = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, d);
            return d;
        }
    }
}
