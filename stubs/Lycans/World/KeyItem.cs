// Stand-in for the game's KeyItem: a key; used on the locked door its holder aims at, it takes the lock off.
using Fusion;
using UnityEngine;

public partial class KeyItem : Item
{
    public override bool CanUseItem()
    {
        Door door = WorldPlayers.Aimed<Door>(WorldPlayers.Get(Owner));
        return door != null && door.IsLocked;
    }

    public override void ItemTriggered() => On.KeyItem.Run_ItemTriggered(this, self => self.ItemTriggeredCore());

    private void ItemTriggeredCore()
    {
        Door door = WorldPlayers.Aimed<Door>(WorldPlayers.Get(Owner));
        if (door == null || !HasStateAuthority) return;
        door.IsLocked = false;
    }
}
