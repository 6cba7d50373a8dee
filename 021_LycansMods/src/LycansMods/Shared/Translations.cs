using System;
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
    /// <summary>
    /// Textes multilingues des mods, basés sur la localisation du jeu (Unity
    /// Localization, table « UI Text » : FR, EN, DE, ES, TR, IT).
    /// </summary>
    public static class Translations
    {
        /// <summary>Langues gérées : 0 = fr, 1 = en, 2 = de, 3 = es, 4 = tr, 5 = it.</summary>
        public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };

        /// <summary>Noms affichés dans les réglages, dans le même ordre que <see cref="Languages"/>.</summary>
        public static readonly string[] LanguageNames =
            { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

        // Données rangées dans l'AppDomain : partagées par tous les mods qui embarquent ce code.
        private const string EntriesKey = "lycans.mods.translations.entries6";
        private const string InstalledKey = "lycans.mods.translations.installed6";
        private const string OverrideKey = "lycans.mods.translations.language";
        private const string SetterKey = "lycans.mods.translations.languagesetter";

        /// <summary>Enregistre un texte, une entrée par langue.</summary>
        public static void Add(string key, string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            // A second Add with the same key replaces earlier texts from any mod.
            Entries()[key] = new[] { fr, en, de, es, tr, it };
            EnsureInstalled();
            TryPush();
        }

        /// <summary>Texte de la langue active ; retombe sur l'anglais puis le
        /// français ; revient à la clé si elle est inconnue.</summary>
        public static string Get(string key)
        {
            return Entries().TryGetValue(key, out var texts) ? Pick(texts) : key;
        }

        /// <summary>
        /// Texte choisi pour une liste déjà valorisée, alignée sur <see cref="Languages"/>.
        /// Même repli que <see cref="Get"/>.
        /// </summary>
        public static string Text(string fr, string en,
            string de = null, string es = null, string tr = null, string it = null)
        {
            return Pick(new[] { fr, en, de, es, tr, it });
        }

        /// <summary>
        /// Expects six entries aligned with Languages. Example: language "de" with de null falls
        /// back to en, then fr when en is also empty.
        /// </summary>
        private static string Pick(string[] texts)
        {
            int i = Array.IndexOf(Languages, Language);
            string text = i >= 0 && i < texts.Length ? texts[i] : null;

            if (string.IsNullOrEmpty(text))
            {
                text = texts[1];
            }
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
            return texts[0];
        }

        /// <summary>Vrai si la langue effective est le français.</summary>
        public static bool IsFrench()
        {
            return Language == "fr";
        }

        // ---------- Réglage utilisateur (langue de l'interface) ----------

        /// <summary>Choix brut : "auto", "fr", "en", "de", "es", "tr" ou "it".</summary>
        public static string Choice
        {
            get
            {
                return AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto";
            }
        }

        /// <summary>Langue effective : réglage explicite, sinon français si le
        /// jeu est en français, sinon langue du système.</summary>
        public static string Language
        {
            get
            {
                string choice = Choice;
                if (Array.IndexOf(Languages, choice) >= 0)
                {
                    return choice;
                }

                // The game's own locale wins only for French; other languages fall back to the
                // system language, and unsupported ones to English.
                if (GameLocale().StartsWith("fr", StringComparison.OrdinalIgnoreCase))
                {
                    return "fr";
                }

                switch (UnityEngine.Application.systemLanguage)
                {
                    case UnityEngine.SystemLanguage.German: return "de";
                    case UnityEngine.SystemLanguage.Spanish: return "es";
                    case UnityEngine.SystemLanguage.Turkish: return "tr";
                    case UnityEngine.SystemLanguage.Italian: return "it";
                    default: return "en";
                }
            }
        }

        /// <summary>Code de langue du jeu (« fr », « en »…), vide si indisponible.</summary>
        private static string GameLocale()
        {
            try
            {
                // Localization may not be initialised yet; any failure gives an empty code, which
                // skips the French branch.
                return LocalizationSettings.SelectedLocale?.Identifier.Code ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Enregistre le choix et le fait persister (réglage commun).</summary>
        public static void SetLanguage(string choice)
        {
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
            (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
            TryPush();
        }

        /// <summary>Branche la persistance : <paramref name="save"/> reçoit le choix.</summary>
        public static void PublishLanguageSetting(string initial, Action<string> save)
        {
            AppDomain.CurrentDomain.SetData(SetterKey, save);
            AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
            TryPush();
        }

        // ---------- Installation (une fois par domaine) ----------

        private static void EnsureInstalled()
        {
            // Shared flag, so only the first mod to call Add subscribes these handlers, avoiding
            // duplicate pushes.
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null)
            {
                return;
            }
            AppDomain.CurrentDomain.SetData(InstalledKey, true);

            LocalizationSettings.SelectedLocaleChanged += delegate (UnityEngine.Localization.Locale _) { TryPush(); };
            // La table peut ne pas être prête au chargement : TryPush se rejoue à chaque Spawned.
            On.GameManager.Spawned += delegate (On.GameManager.orig_Spawned orig, GameManager self)
            {
                orig(self);
                TryPush();
            };
        }

        /// <summary>
        /// Pousse les textes dans la table « UI Text » du jeu, dans la langue
        /// active : met à jour les clés existantes et ajoute les manquantes.
        /// </summary>
        private static void TryPush()
        {
            try
            {
                var tables = LocalizationSettings.StringDatabase;
                StringTable table = tables.GetTable("UI Text");
                if (table == null)
                {
                    return;
                }

                // Every push rewrites all entries in the current language, so a language change
                // updates existing keys in place.
                foreach (KeyValuePair<string, string[]> entry in Entries())
                {
                    string text = Pick(entry.Value);

                    StringTableEntry current = table.GetEntry(entry.Key);
                    if (current != null)
                    {
                        current.Value = text;
                        continue;
                    }
                    table.AddEntry(entry.Key, text);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[Translations] Table « UI Text » pas encore prête : " + ex.Message);
            }
        }

        private static Dictionary<string, string[]> Entries()
        {
            var dict = AppDomain.CurrentDomain.GetData(EntriesKey) as Dictionary<string, string[]>;
            if (dict != null)
            {
                return dict;
            }

            dict = new Dictionary<string, string[]>();
            AppDomain.CurrentDomain.SetData(EntriesKey, dict);
            return dict;
        }
    }
}
