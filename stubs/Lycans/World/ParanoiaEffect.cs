// Stand-in for the game's ParanoiaEffect: a negative effect; the player under it can no longer tell who is who.
using Fusion;
using UnityEngine;

public partial class ParanoiaEffect : Effect
{
    public override void ApplyEffectToPlayerSpecific(PlayerRef player)
    {
        PlayerController controller = WorldPlayers.Get(player);
        if (controller != null && controller.PlayerEffectManager != null) controller.PlayerEffectManager.Paranoia = true;
    }

    public override void RemoveEffectFromPlayerSpecific(PlayerRef player)
    {
        PlayerController controller = WorldPlayers.Get(player);
        if (controller != null && controller.PlayerEffectManager != null) controller.PlayerEffectManager.Paranoia = false;
    }
}
