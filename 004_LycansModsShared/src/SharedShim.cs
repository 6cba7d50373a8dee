/*
 * Shared mod support: hook-based decisions for victory and voting, a base class for custom
 * networked effects, and multilingual text. VictoryRules and VoteRules wrap HookPipeline
 * registration and pass each hook a context object over one shared dictionary of named values.
 * CustomEffect subclasses keep a static per-type list of spawned instances so other code can ask
 * whether an effect is active on a player. Translations keeps its entries, language choice and
 * install flag in AppDomain data, so every copy of this code loaded in the process shares them. It
 * writes them into the game's "UI Text" table on each add, on language or locale change, and after
 * GameManager spawns.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace LycansMods.Shared
{
	public enum ExtendedRole
	{
		Villager = 0,
		Alchemist = 1,
		Hunter = 2,
		Wolf = 3,
		Porcupines = 4,
		Knight = 5,
		Alpha = 6,
		Snake = 7,
		LittleGirl = 8,
		Rat = 9,
		None = 10,
		Maire = 11,
		BigWolf = 12,
		Chef = 13
	}

	public enum CanMoveDecision
	{
		NoOpinion = 0,
		Allow = 1,
		Deny = 2
	}

	public enum VictoryDecision
	{
		NoOpinion = 0,
		Continue = 1,
		Village = 2,
		Wolves = 3
	}

	public enum HookPhase
	{
		Before = 0,
		After = 1
	}

	/// <summary>
	/// Properties cast values from the hook dictionary, which Run fills in; a missing key or wrong
	/// type throws.
	/// </summary>
	public sealed class VictoryContext
	{
		private readonly IDictionary<string, object> _data;

		internal VictoryContext(IDictionary<string, object> data)
			=> _data = data;

		public bool FromScore => (bool)_data["fromScore"];

		public int WolvesAlive => (int)_data["wolves"];

		public int OthersAlive => (int)_data["others"];

		public bool IsMeeting
			=> GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting;

		public int Score
			=> GameManager.Instance.Score;

		public int MaxScore
			=> GameManager.Instance.MaxScore;
	}

	public static class VictoryRules
	{
		public const string Method = "GameManager.CheckForEndGame";

		const string DecisionKey = "decision";

		/// <summary>
		/// Pre-boxed values indexed by decision number, so Wolves (3) stores Boxed[3] and Run can
		/// unbox it straight back to int.
		/// </summary>
		static readonly object[] Boxed = { 0, 1, 2, 3 };

		/// <summary>
		/// NoOpinion leaves the dictionary untouched; any other answer writes the decision and sets
		/// the cancel flag.
		/// </summary>
		public static void Decide(int priority, string owner, Func<VictoryContext, VictoryDecision> step)
			=> HookPipeline.Register(Method, priority, owner, HookPhase.Before, (IDictionary<string, object> data) =>
			{
				var decision = step(new VictoryContext(data));
				if (decision == VictoryDecision.NoOpinion)
					return;
				data[DecisionKey] = Boxed[(int)decision];
				data["cancel"] = HookPipeline.True;
			});

		/// <summary>
		/// Returns the VictoryDecision as an int, 0 (NoOpinion) when no hook wrote a decision.
		/// </summary>
		public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
		{
			var data = new Dictionary<string, object>
			{
				["fromScore"] = fromScore,
				["wolves"] = wolvesAlive,
				["others"] = othersAlive,
				[DecisionKey] = Boxed[(int)VictoryDecision.NoOpinion],
				["cancel"] = HookPipeline.False
			};
			HookPipeline.RunBefore(Method, data);
			return (int)data[DecisionKey];
		}
	}

	public sealed class VoteContext
	{
		private readonly IDictionary<string, object> _data;

		/// <summary>
		/// Weights are keyed by PlayerId; a voter with no entry counts as 1.
		/// </summary>
		Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

		internal VoteContext(IDictionary<string, object> data)
			=> _data = data;

		public int GetWeight(PlayerController voter)
			=> Weights.TryGetValue(voter.Ref.PlayerId, out int w) ? w : 1;

		public void SetWeight(PlayerController voter, int weight)
			=> Weights[voter.Ref.PlayerId] = weight;

		/// <summary>
		/// Null until something stores "eliminated"; NewData does not include that key.
		/// </summary>
		public PlayerController Eliminated
			=> _data.TryGetValue("eliminated", out object v) ? (PlayerController)v : null;

		public bool Cancel
		{
			get => HookPipeline.IsCancelled(_data);
			set => _data["cancel"] = HookPipeline.Box(value);
		}
	}

	public static class VoteRules
	{
		public const string Method = "GameManager.EndVote";

		public static void Before(int priority, string owner, Action<VoteContext> step)
			=> HookPipeline.Register(Method, priority, owner, HookPhase.Before, (IDictionary<string, object> data) => step(new VoteContext(data)));

		public static void After(int priority, string owner, Action<VoteContext> step)
			=> HookPipeline.Register(Method, priority, owner, HookPhase.After, (IDictionary<string, object> data) => step(new VoteContext(data)));

		/// <summary>
		/// Builds the dictionary shape VoteContext reads: an empty weights map and cancel set to
		/// false.
		/// </summary>
		public static IDictionary<string, object> NewData()
			=> new Dictionary<string, object>
			{
				["weights"] = new Dictionary<int, int>(),
				["cancel"] = HookPipeline.False
			};
	}

	public abstract class CustomEffect : Effect
	{
		/// <summary>
		/// Keyed by exact runtime type, so IsActiveFor&lt;T&gt; and LiveInstances&lt;T&gt; miss
		/// instances of subclasses of T.
		/// </summary>
		static readonly Dictionary<Type, List<CustomEffect>> Live
			= new Dictionary<Type, List<CustomEffect>>();

		protected abstract string TranslateKey { get; }

		protected virtual Color EffectColor => Color.white;

		protected virtual EffectType Kind => EffectType.Neutral;

		protected virtual float DefaultDuration => 10f;

		/// <summary>
		/// Copies the subclass overrides into the base fields; a positive duration already set is
		/// kept instead of the default.
		/// </summary>
		protected virtual void Awake()
		{
			translateKey = TranslateKey;
			color = EffectColor;
			effectType = Kind;
			if (duration <= 0f)
				duration = DefaultDuration;
		}

		/// <summary>
		/// Registers before calling base, so a NullReferenceException from base still leaves the
		/// instance listed; other exceptions propagate.
		/// </summary>
		public override void Spawned()
		{
			if (!Live.TryGetValue(GetType(), out var list))
				Live[GetType()] = list = new List<CustomEffect>();
			list.Add(this);
			try
			{
				base.Spawned();
			}
			catch (NullReferenceException ex)
			{
				Log.Warning($"[CustomEffect] Affichage de {GetType().Name} ignoré : {ex.Message}");
			}
		}

		public override void Despawned(NetworkRunner runner, bool hasState)
		{
			if (Live.TryGetValue(GetType(), out var list))
				list.Remove(this);
			base.Despawned(runner, hasState);
		}

		public override void ApplyEffectToPlayerSpecific(PlayerRef player) { }

		public override void RemoveEffectFromPlayerSpecific(PlayerRef player) { }

		/// <summary>
		/// Active only while networked, on the matching player, with the timer running and not yet
		/// expired.
		/// </summary>
		public bool IsActiveFor(PlayerController player)
			=> player != null && Object != null && EffectPlayer == player.Ref && EffectTimer.IsRunning && !EffectTimer.Expired(Runner);

		public static bool IsActiveFor<T>(PlayerController player) where T : CustomEffect
		{
			if (player == null || !Live.TryGetValue(typeof(T), out var list))
				return false;
			for (int i = 0; i < list.Count; i++)
				if (list[i] != null && list[i].IsActiveFor(player))
					return true;
			return false;
		}

		/// <summary>
		/// Returns a new list, so callers may keep it while effects spawn or despawn.
		/// </summary>
		public static List<T> LiveInstances<T>() where T : CustomEffect
		{
			var out_ = new List<T>();
			if (Live.TryGetValue(typeof(T), out var list))
				foreach (var e in list)
					if (e is T t && e != null)
						out_.Add(t);
			return out_;
		}
	}

	public enum ModConfigFieldType
	{
		Bool, Int, Float, Choice
	}

	public enum ProposalStatus
	{
		Empty,
		PendingHost,
		Voting,
		Accepted,
		Rejected
	}

	public static class Translations
	{
		/// <summary>
		/// Order defines slot indexes in Add, Text and Pick: 0 French, 1 English, and so on.
		/// </summary>
		public static readonly string[] Languages = { "fr", "en", "de", "es", "tr", "it" };

		public static readonly string[] LanguageNames = { "Français", "English", "Deutsch", "Español", "Türkçe", "Italiano" };

		const string EntriesKey = "lycans.mods.translations.entries6";

		const string InstalledKey = "lycans.mods.translations.installed6";

		const string OverrideKey = "lycans.mods.translations.language";

		const string SetterKey = "lycans.mods.translations.languagesetter";

		/// <summary>
		/// Replaces any existing entry for the key and pushes all entries to the table at once.
		/// </summary>
		public static void Add(string key, string fr, string en, string de = null, string es = null, string tr = null, string it = null)
		{
			Entries()[key] = new[] { fr, en, de, es, tr, it };
			EnsureInstalled();
			TryPush();
		}

		/// <summary>
		/// Unknown keys come back unchanged.
		/// </summary>
		public static string Get(string key)
			=> Entries().TryGetValue(key, out var texts) ? Pick(texts) : key;

		public static string Text(string fr, string en, string de = null, string es = null, string tr = null, string it = null)
		{
			return Pick(new[] { fr, en, de, es, tr, it });
		}

		/// <summary>
		/// Falls back to English, then French. With Language "de" and de null, it returns texts[1];
		/// if that is empty too, it returns texts[0].
		/// </summary>
		static string Pick(string[] texts)
		{
			int index = Array.IndexOf(Languages, Language);
			string text = index >= 0 && index < texts.Length ? texts[index] : null;
			if (string.IsNullOrEmpty(text))
				text = texts[1];
			return !string.IsNullOrEmpty(text) ? text : texts[0];
		}

		public static bool IsFrench()
			=> Language == "fr";

		public static string Choice => AppDomain.CurrentDomain.GetData(OverrideKey) as string ?? "auto";

		/// <summary>
		/// An explicit choice among the six codes wins; "auto" or any other value falls through to
		/// the game locale, then to the system language, with English as the default.
		/// </summary>
		public static string Language
		{
			get
			{
				string choice = Choice;
				if (Array.IndexOf(Languages, choice) >= 0)
					return choice;
				if (GameLocale().StartsWith("fr", StringComparison.OrdinalIgnoreCase))
					return "fr";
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

		/// <summary>
		/// Null or empty resets to "auto"; the stored choice is passed to any saver published by
		/// PublishLanguageSetting before the table is refreshed.
		/// </summary>
		public static void SetLanguage(string choice)
		{
			AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(choice) ? "auto" : choice);
			(AppDomain.CurrentDomain.GetData(SetterKey) as Action<string>)?.Invoke(Choice);
			TryPush();
		}

		/// <summary>
		/// Registers the callback that SetLanguage uses to save the choice, and sets the starting
		/// value without calling it.
		/// </summary>
		public static void PublishLanguageSetting(string initial, Action<string> save)
		{
			AppDomain.CurrentDomain.SetData(SetterKey, save);
			AppDomain.CurrentDomain.SetData(OverrideKey, string.IsNullOrEmpty(initial) ? "auto" : initial);
			TryPush();
		}

		/// <summary>
		/// Returns an empty string when the localization system throws or has no locale, which
		/// never matches "fr".
		/// </summary>
		static string GameLocale()
		{
			try
			{
				Locale locale = LocalizationSettings.SelectedLocale;
				return locale?.Identifier.Code ?? "";
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// The AppDomain flag makes the locale and spawn handlers attach once per process, however
		/// many copies call this.
		/// </summary>
		static void EnsureInstalled()
		{
			if (AppDomain.CurrentDomain.GetData(InstalledKey) != null)
				return;
			AppDomain.CurrentDomain.SetData(InstalledKey, true);
			LocalizationSettings.SelectedLocaleChanged += _ => TryPush();
			On.GameManager.Spawned += (orig, self) =>
			{
				orig(self);
				TryPush();
			};
		}

		/// <summary>
		/// Failures such as the table not loaded yet are logged and skipped; a later trigger
		/// retries the whole push.
		/// </summary>
		static void TryPush()
		{
			try
			{
				StringTable table = LocalizationSettings.StringDatabase.GetTable("UI Text");
				if (table == null)
					return;
				foreach (var entry in Entries())
				{
					string text = Pick(entry.Value);
					StringTableEntry existing = table.GetEntry(entry.Key);
					if (existing != null)
						existing.Value = text;
					else
						table.AddEntry(entry.Key, text);
				}
			}
			catch (Exception ex)
			{
				Log.Warning("[Translations] Table « UI Text » pas encore prête : " + ex.Message);
			}
		}

		/// <summary>
		/// Creates and stores the shared dictionary on first use; later calls from any copy get the
		/// same instance.
		/// </summary>
		static Dictionary<string, string[]> Entries()
		{
			if (AppDomain.CurrentDomain.GetData(EntriesKey) is Dictionary<string, string[]> dict)
				return dict;
			var fresh = new Dictionary<string, string[]>();
			AppDomain.CurrentDomain.SetData(EntriesKey, fresh);
			return fresh;
		}
	}
}
