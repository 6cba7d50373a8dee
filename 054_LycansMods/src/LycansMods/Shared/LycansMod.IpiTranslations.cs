using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    /// Textes des mods, en six langues, poussés dans la table « UI Text » du jeu.
    public static class Translations
    {
        /// Choix logiques (tels qu'écrits en config), dans l'ordre d'affichage.
        public static readonly string[]      Languages     = { "fr", "en", "de", "es", "tr", "it" };
        /// Libellés montrés à l'utilisateur : son propre nom, comme dans n'importe quel jeu.
        public static readonly string[]      LanguageNames = { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

        /// Clés des données partagées dans l'AppDomain : tous les mods chargés lisent les mêmes.
        private const string EntriesKey   = "lycans.mods.translations.entries6";
        /// <summary>
        /// These keys are shared through AppDomain data so that every loaded mod, even with its own
        /// copy of this class, uses one table and one install flag.
        /// </summary>
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey  = "lycans.mods.translations.language";
        private const string SetterKey    = "lycans.mods.translations.languagesetter";

        /// Une ligne pour les six langues, de quoi rédiger un mod en une fois.
        /// FR et EN servent de repli quand une traduction manque.
        public static void Add(string key, string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            // The array order must match Languages, because Pick indexes it by the position of the
            // current language.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            TryPush();
        }

        /// Le texte que le joueur doit voir maintenant, ou la clé si elle est inconnue.
        public static string Get(string key)
        {
            string[] texts;
            return Entries().TryGetValue(key, out texts) ? Pick(texts) : key;
        }

        /// Texte choisi dans la langue courante, sans passer par une table.
        public static string Text(string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        private static string Pick(string[] texts)
        {
            int index = Array.IndexOf(Languages, Language);
            string text = index >= 0 && index < texts.Length ? texts[index] : null;
            // Index 1 is English and index 0 French; an empty or null English entry falls back to
            // French.
            if (string.IsNullOrEmpty(text)) text = texts[1];   // l'anglais remplace une traduction manquante
            return string.IsNullOrEmpty(text) ? texts[0] : text;
        }

        public static bool IsFrench()
        {
            return Language == "fr";
        }

        /// Ce qui est enregistré chez ce joueur pour les mods de cette session ("auto" tant qu'il n'a rien choisi)
        public static string Choice
        {
            get { return AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto"; }
        }

        /// Langue réellement affichée : le choix enregistré, sinon le français si le jeu l'est,
        /// sinon la langue du système.
        public static string Language
        {
            get
            {
                string choice = Choice;
                // Any stored value that is not one of the six codes, such as "auto", falls through
                // to automatic detection.
                if (Array.IndexOf(Languages, choice) >= 0) return choice;

                string game = GameLocale();
                // Only French is taken from the game locale; the other languages are chosen from
                // the operating system.
                if (game.StartsWith("fr", StringComparison.OrdinalIgnoreCase)) return "fr";
                switch (Application.systemLanguage)
                {
                    case SystemLanguage.German:   return "de";
                    case SystemLanguage.Spanish:  return "es";
                    case SystemLanguage.Turkish:  return "tr";
                    case SystemLanguage.Italian:  return "it";
                    default:                      return "en";
                }
            }
        }

        /// Enregistre le choix du joueur pour tous les mods de cette session, maintenant.
        public static void SetLanguage(string choice)
        {
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// À appeler depuis un plugin multilingues : il fournit le réglage et la sauvegarde du joueur.
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        private static string GameLocale()
        {
            try
            {
                var locale = LocalizationSettings.SelectedLocale;
                // An empty string makes the French check fail instead of throwing when no locale
                // is selected yet.
                return locale == null ? "" : locale.Identifier.Code ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static void EnsureInstalled()
        {
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null) return;
            // The flag is set before the handlers are attached, so each event gets its handlers
            // from only one mod.
            AppDomain.CurrentDomain.SetData(InstalledKey, true);

            // Les textes sont repoussés quand la langue du jeu change et à l'apparition du GameManager.
            LocalizationSettings.SelectedLocaleChanged += _ => TryPush();
            // orig runs first so the game's own table setup happens before the mod texts are
            // written over it.
            On.GameManager.Spawned += (orig, self) => { orig(self); TryPush(); };
        }

        /// Pousse les valeurs sur les entrées de la table, dans la langue courante.
        /// Relu à chaque changement de langue.
        private static void TryPush()
        {
            try
            {
                StringTable table = LocalizationSettings.StringDatabase.GetTable("UI Text");
                // Failures here are expected before the localization system loads; the later hooks
                // push again.
                if (table == null) return;

                foreach (var entry in Entries())
                {
                    string value = Pick(entry.Value);

                    StringTableEntry existing = table.GetEntry(entry.Key);
                    // Existing entries are overwritten so that a language change replaces texts
                    // pushed earlier.
                    if (existing != null) existing.Value = value;
                    else table.AddEntry(entry.Key, value);
                }
            }
            catch (Exception e)
            {
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + e.Message);
            }
        }

        private static Dictionary<string, string[]> Entries()
        {
            var entries = AppDomain.CurrentDomain.GetData(EntriesKey) as Dictionary<string, string[]>;
            if (entries != null) return entries;

            entries = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, entries);
            return entries;
        }
    }
}
