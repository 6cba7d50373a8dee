// Stand-in for the game's BulletItem: a bullet; used by a hunter whose gun is empty, it loads the gun.
using Fusion;
using UnityEngine;

public partial class BulletItem : Item
{
    public override bool CanUseItem()
    {
        PlayerController holder = WorldPlayers.Get(Owner);
        return holder != null && holder.Role == PlayerController.PlayerRole.Hunter && !holder.IsGunLoaded;
    }

    public override void ItemTriggered()
    {
        PlayerController holder = WorldPlayers.Get(Owner);
        if (holder != null) holder.IsGunLoaded = true;
    }
}
