// Stand-in for the game's InvisibilityEffect: a positive effect; the player under it can no longer be recognised.
using Fusion;
using UnityEngine;

public partial class InvisibilityEffect : Effect
{
    public override void ApplyEffectToPlayerSpecific(PlayerRef player)
    {
        PlayerController controller = WorldPlayers.Get(player);
        if (controller != null && controller.PlayerEffectManager != null) controller.PlayerEffectManager.Invisible = true;
    }

    public override void RemoveEffectFromPlayerSpecific(PlayerRef player)
    {
        PlayerController controller = WorldPlayers.Get(player);
        if (controller != null && controller.PlayerEffectManager != null) controller.PlayerEffectManager.Invisible = false;
    }
}
