// Stand-in for the game's SpeedEffect: a positive effect; the player under it runs faster.
using Fusion;
using UnityEngine;

public partial class SpeedEffect : Effect
{
    public override void ApplyEffectToPlayerSpecific(PlayerRef player)
    {
        PlayerController controller = WorldPlayers.Get(player);
        if (controller != null && controller.PlayerEffectManager != null) controller.PlayerEffectManager.BonusSpeed = true;
    }

    public override void RemoveEffectFromPlayerSpecific(PlayerRef player)
    {
        PlayerController controller = WorldPlayers.Get(player);
        if (controller != null && controller.PlayerEffectManager != null) controller.PlayerEffectManager.BonusSpeed = false;
    }
}
