using System;
using System.Collections.Generic;

namespace LycansMods.Shared;

/// <summary>État d'une vérification de fin de partie, vu par une règle.</summary>
public sealed class VictoryContext
{
	private readonly IDictionary<string, object> _data;

	internal VictoryContext(IDictionary<string, object> data)
	{
		_data = data;
	}

	public bool FromScore => (bool)_data["fromScore"];
	public int WolvesAlive => (int)_data["wolves"];
	public int OthersAlive => (int)_data["others"];

	public bool IsMeeting => GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting;

	public int Score => GameManager.Instance.Score;
	public int MaxScore => GameManager.Instance.MaxScore;
}

/// <summary>Règles de victoire partagées entre mods, appliquées avant GameManager.CheckForEndGame.</summary>
public static class VictoryRules
{
	public const string Method = "GameManager.CheckForEndGame";
	private const string DecisionKey = "decision";

	/// <summary>
	/// Pre-boxed decisions avoid a new box on every check; the index equals the VictoryDecision
	/// value.
	/// </summary>
	private static readonly object[] Boxed = { 0, 1, 2, 3 };

	/// <summary>Ajoute une règle ; la première décision rendue arrête la chaîne.</summary>
	public static void Decide(int priority, string owner, Func<VictoryContext, VictoryDecision> step)
	{
		HookPipeline.Register(Method, priority, owner, HookPhase.Before, (IDictionary<string, object> data) =>
		{
			var decision = step(new VictoryContext(data));
			if (decision == VictoryDecision.NoOpinion) return;
			// The cancel flag stops later rules, so with several rules the one that runs first
			// wins.
			data[DecisionKey] = Boxed[(int)decision];
			data["cancel"] = HookPipeline.True;
		});
	}

	/// <summary>Passe les règles enregistrées et rend la décision retenue.</summary>
	public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
	{
		var data = new Dictionary<string, object>
		{
			["fromScore"] = fromScore,
			["wolves"] = wolvesAlive,
			["others"] = othersAlive,
			[DecisionKey] = Boxed[0],
			["cancel"] = HookPipeline.False
		};
		HookPipeline.RunBefore(Method, data);
		// The returned int is a VictoryDecision value.
		return (int)data[DecisionKey];
	}
}
