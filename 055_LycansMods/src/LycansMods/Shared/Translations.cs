using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    /// <summary>
    /// Le jeu traduit les textes passés par un mod via une <b>StringTable</b> nommée "UI Text".
    /// On y AJOUTE nos propres clés (6 langues), puis on les repousse au changement de langue
    /// et au GameManager.Spawned.
    ///
    /// REGLE d'affichage : chaque clé ne montre QUE le texte de la langue effective, jamais
    /// plusieurs langues à la fois. Cette langue vient :
    ///  - du RÉGLAGE « Langue » du panel des mods — défaut : <b>Auto</b> ; le réglage est
    ///    stocké dans <c>AppDomain.CurrentDomain</c>, partagé entre les mods ;
    ///  - sinon de la langue du jeu (français), puis de la langue du système, avec repli sur l'anglais.
    /// </summary>
    public static class Translations
    {
        // Ordre d'index = l'ordre des colonnes { fr, en, de, es, tr, it } des Add.
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };
        /// <summary>
        /// Same index order as Languages; a panel can show a name next to its code by sharing the
        /// index.
        /// </summary>
        public static readonly string[] LanguageNames = { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

        /// <summary>
        /// These AppDomain keys are shared by every mod embedding this file, so changing a string
        /// splits the shared state between mod builds.
        /// </summary>
        private const string EntriesKey = "lycans.mods.translations.entries6";
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language"; // setting du panel
        private const string SetterKey = "lycans.mods.translations.languagesetter"; // panel → ici

        /// <summary>Ajoute une entrée "UI Text" : la clé, traduite en 6 langues (mêmes clés,
        /// mêmes {placeholders} de chaque côté). Les langues non fournies retombent sur l'anglais.</summary>
        public static void Add(string key, string fr, string en, string de = null, string es = null, string tr = null, string it = null)
        {
            // A second Add with the same key replaces the earlier texts for every mod, since the
            // dictionary is shared.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            TryPush();
        }

        /// <summary>Le texte de cette clé pour la langue courante ; repli sur la clé elle-même.</summary>
        public static string Get(string key)
        {
            return Entries().TryGetValue(key, out var texts) ? Pick(texts) : key;
        }

        /// <summary>Bloc 6 langues → texte de la SEULE langue courante (repli sur l'anglais).</summary>
        public static string Text(string fr, string en, string de = null, string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        private static string Pick(string[] texts)
        {
            // An unknown Language gives -1, so the index check sends it straight to the English
            // fallback.
            int i = Array.IndexOf(Languages, Language);
            var t = i >= 0 && i < texts.Length ? texts[i] : null;
            if (string.IsNullOrEmpty(t))
                t = texts[1]; // repli sur l'anglais
            // If English is also empty, the French text is used; if that is null too, null is
            // returned.
            return !string.IsNullOrEmpty(t) ? t : texts[0];
        }

        /// <summary>true = la langue effective des textes est le français.</summary>
        public static bool IsFrench() { return Language == "fr"; }

        // --- Langue du jeu ---------------------------------------------------

        /// <summary>Le choix brut : "auto" (défaut → langue du jeu) sinon un code de <see cref="Languages"/>.</summary>
        public static string Choice
        {
            // Nothing set yet (no panel loaded) reads as "auto".
            get { return AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto"; }
        }

        /// <summary>La langue EFFECTIVE des textes : le choix panel s'il est fixe (6 langues),
        /// sinon "fr" si la locale du jeu est française, sinon la langue du système (repli : anglais).</summary>
        public static string Language
        {
            get
            {
                string choice = Choice;
                // Only a code from Languages counts as fixed; "auto" or any unknown value falls
                // through to detection.
                if (Array.IndexOf(Languages, choice) >= 0)
                    return choice;
                string locale = GameLocale();
                // Only French is taken from the game locale; any other locale defers to the system
                // language.
                if (locale.StartsWith("fr", StringComparison.OrdinalIgnoreCase)) return "fr";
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

        /// <summary>Le panel pousse ici son réglage
        /// (repousse la table : les nouveaux textes suivent tout de suite).</summary>
        public static void SetLanguage(string choice)
        {
            // Null or empty is stored as "auto", so Choice never returns an empty string.
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// <summary>Le panel publie SON setter + le réglage sauvegardé, au chargement
        /// de son panel : les consommateurs suivent ensuite via <see cref="Choice"/>.</summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        /// <summary>La langue sélectionnée du jeu ("fr", "en"…). Vide si elle n'est pas disponible.</summary>
        private static string GameLocale()
        {
            try
            {
                // Any exception, for example localization not yet initialised, is mapped to empty,
                // which then falls through to the system language.
                return LocalizationSettings.SelectedLocale?.Identifier.Code ?? "";
            }
            catch { return ""; }
        }

        // --- Table "UI Text" -------------------------------------------------

        private static void EnsureInstalled()
        {
            // The flag is global to the AppDomain, so only the first mod to add a text hooks the
            // events; later copies rely on those same handlers.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null)
                return;
            AppDomain.CurrentDomain.SetData(InstalledKey, true);
            LocalizationSettings.SelectedLocaleChanged += _ => TryPush();
            // orig runs first so the game's own setup of the table is done before our entries are
            // written over it.
            On.GameManager.Spawned += (orig, self) => { orig.Invoke(self); TryPush(); };
        }

        /// <summary>Pousse toutes les entrées dans la table. Si la StringTable n'est pas
        /// encore chargée, TryPush est rejoué au GameManager.Spawned et au changement de locale.</summary>
        private static void TryPush()
        {
            try
            {
                var table = LocalizationSettings.StringDatabase.GetTable("UI Text");
                // A missing table is silent; the locale-change and Spawned hooks will push again
                // later.
                if (table == null) return;
                foreach (var e in Entries())
                {
                    string t = Pick(e.Value);
                    var entry = table.GetEntry(e.Key);
                    // Existing keys are overwritten so a language change replaces the earlier text
                    // instead of leaving it.
                    if (entry != null) entry.Value = t;
                    else table.AddEntry(e.Key, t);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + ex.Message);
            }
        }

        /// <summary>Dictionnaire partagé via <see cref="AppDomain.CurrentDomain"/> :
        /// une seule instance pour tous les mods qui embarquent ce fichier.</summary>
        private static Dictionary<string, string[]> Entries()
        {
            // An object of another type under this key is replaced by a fresh, empty dictionary.
            if (AppDomain.CurrentDomain.GetData(EntriesKey) is Dictionary<string, string[]> cached)
                return cached;
            var dict = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, dict);
            return dict;
        }
    }
}
