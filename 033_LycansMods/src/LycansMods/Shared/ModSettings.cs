namespace LycansMods.Shared;

public enum ModConfigFieldType { Bool, Int, Float, Choice }

/// <summary>Décision d'un mod sur le pouvoir d'un joueur.</summary>
public enum CanMoveDecision
{
    /// <summary>Pas d'avis : les autres mods et le jeu de base décident.</summary>
    NoOpinion,
    /// <summary>Autoriser, malgré une interdiction du jeu de base.</summary>
    Allow,
    /// <summary>Interdire.</summary>
    Deny,
}
