// Stand-in only (no such type in the game): finds the player behind a PlayerRef for the world types.
using Fusion;
using UnityEngine;

internal static class WorldPlayers
{
    internal static PlayerController Get(PlayerRef player)
    {
        if (player == PlayerRef.None) return null;
        foreach (PlayerController controller in PlayerController.All)
            if (controller != null && controller.Ref == player) return controller;
        return null;
    }

    /// <summary>The door, loot, item… the player aims at (the game's ray cast target), or null.</summary>
    internal static T Aimed<T>(PlayerController player) where T : Component
    {
        GameObject target = player != null ? player._targetObject : null;
        return target != null ? target.GetComponentInParent<T>() : null;
    }
}
