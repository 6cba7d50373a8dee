using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared;

/// <summary>
/// Textes de l'interface en 6 langues (fr, en, de, es, tr, it), sans fichiers externes.
/// Chaque entrée enregistrée par un mod est ajoutée à la table « UI Text » du jeu
/// au changement de langue. La langue est celle du jeu, réglable par mod.
/// </summary>
public static class Translations
{
	/// <summary>Langues proposées, dans l'ordre.</summary>
	public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };

	/// <summary>Noms affichés par les réglages.</summary>
	public static readonly string[] LanguageNames = { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

	/// <summary>
	/// Values live in AppDomain data so every mod assembly loading its own copy of this class
	/// shares one store.
	/// </summary>
	private const string EntriesKey = "lycans.mods.translations.entries6";
	private const string InstalledKey = "lycans.mods.translations.installed6";
	private const string OverrideKey = "lycans.mods.translations.language";
	private const string SetterKey = "lycans.mods.translations.languagesetter";

	/// <summary>
	/// Enregistre un texte dans les 6 langues. Dans l'ordre français, anglais,
	/// allemand, espagnol, turc, italien ; les 4 dernières retombent sur l'anglais.
	/// </summary>
	public static void Add(string key, string fr, string en, string de = null, string es = null, string tr = null, string it = null)
	{
		// A second Add with the same key replaces the earlier texts.
		Entries()[key] = new[] { fr, en, de, es, tr, it };
		EnsureInstalled();
		TryPush();
	}

	/// <summary>Texte de la langue active (ou la clé brute, inconnue du jeu).</summary>
	public static string Get(string key)
	{
		return Entries().TryGetValue(key, out var texts) ? Pick(texts) : key;
	}

	/// <summary>
	/// Choisit directement dans la langue active, sans enregistrement :
	/// Translations.Text("Potion","Potion","Trank",null,"Poción",null,"Pozione").
	/// Manque une traduction -> anglais, puis français.
	/// </summary>
	public static string Text(string fr, string en, string de = null, string es = null, string tr = null, string it = null)
	{
		return Pick(new[] { fr, en, de, es, tr, it });
	}

	private static string Pick(string[] texts)
	{
		int index = Array.IndexOf(Languages, Language);
		string t = index >= 0 && index < texts.Length ? texts[index] : null;
		// Index 1 is English; an empty translation falls back to it, then to French.
		if (string.IsNullOrEmpty(t)) t = texts[1];
		return !string.IsNullOrEmpty(t) ? t : texts[0];
	}

	public static bool IsFrench() => Language == "fr";

	/// <summary>"auto" ou un code langue (fr, en, de, es, tr, it).</summary>
	public static string Choice
	{
		get => AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto";
	}

	/// <summary>
	/// Langue active : le choix des réglages s'il est valide, sinon dérivée du
	/// LocalizationSettings du jeu, puis de Application.systemLanguage, puis l'anglais.
	/// </summary>
	public static string Language
	{
		get
		{
			string choice = Choice;
			if (Array.IndexOf(Languages, choice) >= 0) return choice;
			// Only French is taken from the game locale; other languages come from the system
			// language.
			if (GameLocale().StartsWith("fr", StringComparison.OrdinalIgnoreCase)) return "fr";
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

	/// <summary>Change la langue immédiatement et la mémorise.</summary>
	public static void SetLanguage(string choice)
	{
		// Empty or null resets to automatic detection.
		AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
		(AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
		TryPush();
	}

	/// <summary>
	/// Branchement des réglages : la valeur courante comme les changements
	/// passent par ici, la sauvegarde appartient au mod qui les expose.
	/// </summary>
	public static void PublishLanguageSetting(string initial, Action<string> save)
	{
		AppDomain.CurrentDomain.SetData(SetterKey, save);
		AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
		TryPush();
	}

	private static string GameLocale()
	{
		try { return LocalizationSettings.SelectedLocale?.Identifier.Code ?? ""; }
		catch { return ""; }
	}

	private static void EnsureInstalled()
	{
		// The flag guards against each mod copy subscribing the same handlers again.
		if (AppDomain.CurrentDomain.GetData(InstalledKey) != null) return;
		AppDomain.CurrentDomain.SetData(InstalledKey, true);
		LocalizationSettings.SelectedLocaleChanged += (_) => TryPush();
		// Langue au démarrage : la base n'est pas prête à notre chargement.
		On.GameManager.Spawned += (orig, self) =>
		{
			// Original first, so the string database exists before the push.
			orig(self);
			TryPush();
		};
	}

	/// <summary>
	/// Pousse les entrées dans la table « UI Text » de la langue active.
	/// Une entrée absente est créée.
	/// </summary>
	private static void TryPush()
	{
		try
		{
			var database = LocalizationSettings.StringDatabase;
			var table = database.GetTable("UI Text");
			// A missing table returns quietly; the next locale change or game spawn retries.
			if (table == null) return;
			foreach (var entry in Entries())
			{
				string text = Pick(entry.Value);
				var existing = table.GetEntry(entry.Key);
				if (existing != null) existing.Value = text;
				else table.AddEntry(entry.Key, text);
			}
		}
		catch (Exception error)
		{
			// La table n'est pas encore prête : on retentera.
			LycansMods.Shared.Log.Warning("[Translations] Table « UI Text » pas encore prête : " + error.Message);
		}
	}

	private static Dictionary<string, string[]> Entries()
	{
		var value = AppDomain.CurrentDomain.GetData(EntriesKey) as Dictionary<string, string[]>;
		if (value == null)
		{
			value = new Dictionary<string, string[]>();
			AppDomain.CurrentDomain.SetData(EntriesKey, value);
		}
		return value;
	}
}
