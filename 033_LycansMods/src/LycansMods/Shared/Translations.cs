/*
 * Keeps mod translations in six languages and writes them into the game's "UI Text" localization
 * table. Entries, the language choice, the save callback and an install flag live in AppDomain
 * data under fixed keys, so every assembly that loads this class shares one set. Add records
 * texts, hooks locale changes and GameManager spawns once, then pushes. Pick resolves a text from
 * the active language, falling back to English, then French. Language prefers the mods' own
 * choice, then a French game locale, then the system language.
 */
using System;
using UnityEngine;

namespace LycansMods.Shared;

public static class Translations
{
    /// <summary>
    /// The order matches the parameters of Add and Text, so Pick reads index 0 as French and index
    /// 1 as English.
    /// </summary>
    public static readonly string[] Languages = new[] { "fr", "en", "de", "es", "tr", "it" };
    public static readonly string[] LanguageNames = new[] { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

    private const string EntriesKey = "lycans.mods.translations.entries6";
    private const string InstalledKey = "lycans.mods.translations.installed6";
    private const string OverrideKey = "lycans.mods.translations.language";
    private const string SetterKey = "lycans.mods.translations.languagesetter";

    public static void Add(string key, string fr, string en, string? de = null, string? es = null, string? tr = null, string? it = null)
    {
        // Adding an existing key replaces its texts, so the last Add wins.
        Entries()[key] = new[] { fr, en, de, es, tr, it };
        EnsureInstalled();
        TryPush();
    }

    /// <summary>Texte d'une clé enregistrée pour la langue active (repli français).</summary>
    public static string Get(string key)
    {
        // An unregistered key returns the key itself.
        return Entries().TryGetValue(key, out var texts) ? Pick(texts) : key;
    }

    /// <summary>
    /// Renvoie le texte de la langue active. Les langues non précisées reprennent
    /// l'anglais, puis le français.
    /// </summary>
    public static string Text(string fr, string en, string? de = null, string? es = null, string? tr = null, string? it = null)
    {
        return Pick(new[] { fr, en, de, es, tr, it });
    }

    private static string Pick(string[] texts)
    {
        // Example: Language "de" gives index 2. If texts[2] is null or empty, English at texts[1]
        // is used, and if that is also empty, French at texts[0] is returned even when empty.
        var index = Array.IndexOf(Languages, Language);
        var text = index >= 0 && index < texts.Length ? texts[index] : null;
        if (string.IsNullOrEmpty(text))
        {
            text = texts[1];
        }
        return string.IsNullOrEmpty(text) ? texts[0] : text;
    }

    /// <summary>Vrai si la langue active est le français.</summary>
    public static bool IsFrench()
    {
        return Language == "fr";
    }

    /// <summary>Code du choix (auto, fr, en, de, es, tr, it).</summary>
    public static string Choice => AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto";

    /// <summary>Langue active : le choix des mods si fixé, sinon la langue du jeu puis du système.</summary>
    public static string Language
    {
        get
        {
            var choice = Choice;
            // Only one of the six codes counts here, so "auto" or an unknown code falls through to
            // the game and system languages.
            if (Array.IndexOf(Languages, choice) >= 0)
            {
                return choice;
            }
            // Only French is taken from the game locale. For example, "fr-FR" gives "fr", while
            // "de-DE" on an English system gives "en".
            if (GameLocale().StartsWith("fr", StringComparison.OrdinalIgnoreCase))
            {
                return "fr";
            }
            return Application.systemLanguage switch
            {
                SystemLanguage.German => "de",
                SystemLanguage.Spanish => "es",
                SystemLanguage.Turkish => "tr",
                SystemLanguage.Italian => "it",
                _ => "en",
            };
        }
    }

    /// <summary>Fixe la langue des mods (« auto » pour suivre le jeu) et met à jour le jeu.</summary>
    public static void SetLanguage(string choice)
    {
        // Null or empty becomes "auto". Any other string is stored as given, though Language only
        // honours the six codes.
        AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
        (AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
        TryPush();
    }

    /// <summary>
    /// Publie le choix de langue comme réglage unique et écrit les traductions.
    /// </summary>
    public static void PublishLanguageSetting(string initial, Action<string> save)
    {
        // Stored in AppDomain data so SetLanguage from any assembly reaches the same callback. A
        // later call replaces it.
        AppDomain.CurrentDomain.SetData(SetterKey, save);
        AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
        TryPush();
    }

    /// <summary>Langue du jeu, ou chaîne vide si pas prête.</summary>
    private static string GameLocale()
    {
        try
        {
            return UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static void EnsureInstalled()
    {
        // The flag makes the hooks attach once per domain even if several assemblies call Add.
        if (AppDomain.CurrentDomain.GetData(InstalledKey) != null)
        {
            return;
        }
        AppDomain.CurrentDomain.SetData(InstalledKey, true);
        // Pushing again after a locale change or a GameManager spawn rewrites the table entries in
        // the current language.
        UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged += _ => TryPush();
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
            var table = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase
                .GetTable("UI Text", (UnityEngine.Localization.Locale)null);
            if (table == null)
            {
                return;
            }
            foreach (var pair in Entries())
            {
                var text = Pick(pair.Value);
                var entry = table.GetEntry(pair.Key);
                if (entry != null)
                {
                    // Existing entries are overwritten so their text follows the current language.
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
            // Failures are only logged, and a later push retries.
            Log.Warning("[Translations] Table « UI Text » pas encore prête : " + e.Message);
        }
    }

    private static System.Collections.Generic.Dictionary<string, string[]> Entries()
    {
        // If the slot is empty or holds another type, a new dictionary replaces it.
        var entries = AppDomain.CurrentDomain.GetData(EntriesKey) as System.Collections.Generic.Dictionary<string, string[]>;
        if (entries != null)
        {
            return entries;
        }
        entries = new System.Collections.Generic.Dictionary<string, string[]>();
        AppDomain.CurrentDomain.SetData(EntriesKey, entries);
        return entries;
    }
}
