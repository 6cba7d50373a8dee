/*
 * Lets mods hook GameManager.EndVote through HookPipeline with before and after steps. Each step
 * receives a VoteContext view over one shared dictionary. NewData builds that dictionary with an
 * empty weight map and a false cancel flag. Steps can read and change per-player vote weights,
 * read the eliminated player, and set cancellation.
 */
using System;
using System.Collections.Generic;

namespace LycansMods.Shared;

/// <summary>État d'une fin de vote, vu par une règle.</summary>
public sealed class VoteContext
{
	private readonly IDictionary<string, object> _data;

	internal VoteContext(IDictionary<string, object> data)
	{
		_data = data;
	}

	/// <summary>
	/// Requires the dictionary to hold a Dictionary&lt;int,int&gt; under "weights", as NewData
	/// provides.
	/// </summary>
	private Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

	/// <summary>Poids du vote de ce joueur (1 par défaut).</summary>
	public int GetWeight(PlayerController voter)
	{
		// Weights are keyed by PlayerId; a player without an entry counts as one vote.
		return Weights.TryGetValue(voter.Ref.PlayerId, out var weight) ? weight : 1;
	}

	public void SetWeight(PlayerController voter, int weight)
	{
		Weights[voter.Ref.PlayerId] = weight;
	}

	/// <summary>
	/// Null when nothing has been stored under "eliminated".
	/// </summary>
	public PlayerController Eliminated =>
		_data.TryGetValue("eliminated", out var value) ? (PlayerController)value : null;

	public bool Cancel
	{
		get => HookPipeline.IsCancelled(_data);
		set => _data["cancel"] = HookPipeline.Box(value);
	}
}

/// <summary>Règles de vote partagées entre mods, autour de GameManager.EndVote.</summary>
public static class VoteRules
{
	public const string Method = "GameManager.EndVote";

	public static void Before(int priority, string owner, Action<VoteContext> step)
	{
		HookPipeline.Register(Method, priority, owner, HookPhase.Before, (IDictionary<string, object> data) =>
		{
			step(new VoteContext(data));
		});
	}

	public static void After(int priority, string owner, Action<VoteContext> step)
	{
		HookPipeline.Register(Method, priority, owner, HookPhase.After, (IDictionary<string, object> data) =>
		{
			step(new VoteContext(data));
		});
	}

	public static IDictionary<string, object> NewData()
	{
		return new Dictionary<string, object>
		{
			["weights"] = new Dictionary<int, int>(),
			["cancel"] = HookPipeline.False
		};
	}
}
