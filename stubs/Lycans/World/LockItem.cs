// Stand-in for the game's LockItem: a padlock; used on the closed, unlocked door its holder aims at, it locks it.
using Fusion;
using UnityEngine;

public partial class LockItem : Item
{
    public override bool CanUseItem()
    {
        Door door = WorldPlayers.Aimed<Door>(WorldPlayers.Get(Owner));
        return door != null && !door.IsLocked && !door.IsOpen && !door.IsMoving;
    }

    public override void ItemTriggered() => On.LockItem.Run_ItemTriggered(this, self => self.ItemTriggeredCore());

    private void ItemTriggeredCore()
    {
        Door door = WorldPlayers.Aimed<Door>(WorldPlayers.Get(Owner));
        if (door == null || !HasStateAuthority) return;
        door.IsLocked = true;
        door.LockHp = door.maxLockHp;
    }
}
