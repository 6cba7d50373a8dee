using System.Collections.Generic;

namespace LycansMods.Shared;

/// <summary>Contexte d'un vote.</summary>
public sealed class VoteContext
{
    private readonly IDictionary<string, object> _data;

    internal VoteContext(IDictionary<string, object> data)
    {
        _data = data;
    }

    /// <summary>
    /// Weights are keyed by PlayerId. A player with no entry votes with weight 1.
    /// </summary>
    private Dictionary<int, int> Weights => (Dictionary<int, int>)_data["weights"];

    /// <summary>Poids d'un joueur (1 par défaut).</summary>
    public int GetWeight(PlayerController voter)
    {
        return Weights.TryGetValue(voter.Ref.PlayerId, out var weight) ? weight : 1;
    }

    /// <summary>Attribue un poids à un joueur.</summary>
    public void SetWeight(PlayerController voter, int weight)
    {
        // A weight of 0 is stored as given, which removes the voter's influence without removing
        // them from the vote.
        Weights[voter.Ref.PlayerId] = weight;
    }

    /// <summary>
    /// Joueur éliminé par le vote, null s'il n'est pas renseigné.
    /// </summary>
    public PlayerController Eliminated =>
        _data.TryGetValue("eliminated", out var value) ? (PlayerController)value : null;

    /// <summary>
    /// Annulation du vote.
    /// </summary>
    public bool Cancel
    {
        get => HookPipeline.IsCancelled(_data);
        set => _data["cancel"] = HookPipeline.Box(value);
    }
}

/// <summary>
/// Point d'entrée unique pour pondérer les votes, partagé par les mods.
/// </summary>
public static class VoteRules
{
    public const string Method = "GameManager.EndVote";

    /// <summary>Poids des joueurs avant le calcul du vote, annulable via <see cref="VoteContext.Cancel"/>.</summary>
    public static void Before(int priority, string owner, System.Action<VoteContext> step)
    {
        // The Before steps all share one data dictionary per vote, so the weights set by earlier
        // priorities are seen by later ones.
        HookPipeline.Register(Method, priority, owner, HookPhase.Before,
            data => step(new VoteContext(data)));
    }

    /// <summary>Étape exécutée après le calcul du vote.</summary>
    public static void After(int priority, string owner, System.Action<VoteContext> step)
    {
        HookPipeline.Register(Method, priority, owner, HookPhase.After,
            data => step(new VoteContext(data)));
    }

    /// <summary>
    /// Every call needs a fresh dictionary, because the weights are written into it during the
    /// vote.
    /// </summary>
    public static IDictionary<string, object> NewData()
    {
        return new Dictionary<string, object>
        {
            ["weights"] = new Dictionary<int, int>(),
            ["cancel"] = HookPipeline.False,
        };
    }
}
