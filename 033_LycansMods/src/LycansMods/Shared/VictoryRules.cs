using System.Collections.Generic;

namespace LycansMods.Shared;

/// <summary>Avis d'un mod sur la fin de partie.</summary>
public enum VictoryDecision
{
    /// <summary>Pas d'avis : les autres mods et le jeu décident.</summary>
    NoOpinion,
    /// <summary>Forcer la partie à continuer.</summary>
    Continue,
    /// <summary>Forcer la victoire du village.</summary>
    Village,
    /// <summary>Forcer la victoire des loups.</summary>
    Wolves,
}

/// <summary>Contexte d'un essai de fin de partie.</summary>
public sealed class VictoryContext
{
    private readonly IDictionary<string, object> _data;

    internal VictoryContext(IDictionary<string, object> data)
    {
        _data = data;
    }

    /// <summary>Vrai lors du score maximal, faux à l'élimination du dernier loup.</summary>
    public bool FromScore => (bool)_data["fromScore"];

    /// <summary>Loups encore en vie au décompte.</summary>
    public int WolvesAlive => (int)_data["wolves"];

    /// <summary>Joueurs autres que les loups encore en vie au décompte.</summary>
    public int OthersAlive => (int)_data["others"];

    /// <summary>Vrai si on est en réunion.</summary>
    public bool IsMeeting => GameManager.State != null && GameManager.State.Current == GameState.EGameState.Meeting;

    /// <summary>Prestige actuel de la session.</summary>
    public int Score => GameManager.Instance.Score;

    /// <summary>Prestige maximal de la partie.</summary>
    public int MaxScore => GameManager.Instance.MaxScore;
}

/// <summary>
/// Point d'entrée unique pour décider de la fin de partie, partagé par les mods.
/// Les mods s'y branchent via <see cref="HookPipeline"/> sur la méthode <see cref="Method"/>.
/// </summary>
public static class VictoryRules
{
    /// <summary>Nom de méthode passé à <see cref="HookPipeline"/>.</summary>
    public const string Method = "GameManager.CheckForEndGame";

    private const string DecisionKey = "decision";

    /// <summary>
    /// Preboxed values avoid an allocation per call, and the cast back to int in Run relies on
    /// these being ints in enum order.
    /// </summary>
    private static readonly object[] Boxed = { 0, 1, 2, 3 };

    /// <summary>Avis d'un mod.</summary>
    public static void Decide(int priority, string owner, System.Func<VictoryContext, VictoryDecision> step)
    {
        HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
        {
            // Steps run in HookPipeline priority order. The first non-NoOpinion answer sets the
            // decision and cancel, and later steps still run and can overwrite it.
            var decision = step(new VictoryContext(data));
            if (decision == VictoryDecision.NoOpinion)
            {
                return;
            }
            data[DecisionKey] = Boxed[(int)decision];
            // Setting cancel tells the caller to skip the game's own end-of-game check.
            data["cancel"] = HookPipeline.True;
        });
    }

    /// <summary>Décision des mods, <see cref="VictoryDecision.NoOpinion"/> si aucun n'intervient.</summary>
    public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
    {
        // Each key read by VictoryContext must be present here, or its property throws on a
        // missing key or a bad cast.
        var data = new Dictionary<string, object>
        {
            ["fromScore"] = fromScore,
            ["wolves"] = wolvesAlive,
            ["others"] = othersAlive,
            [DecisionKey] = Boxed[(int)VictoryDecision.NoOpinion],
            ["cancel"] = HookPipeline.False,
        };
        HookPipeline.RunBefore(Method, data);
        // The result is a VictoryDecision value as an int: 0 NoOpinion, 1 Continue, 2 Village, 3
        // Wolves.
        return (int)data[DecisionKey];
    }
}
