// Stand-in for the game's TrapItem: a wolf trap in hand; used, it is laid on the ground where its holder stands.
using Fusion;
using UnityEngine;

public partial class TrapItem : Item
{
    /// <summary>The trap laid on use.</summary>
    public Trap trapPrefab;

    public override void ItemTriggered() => On.TrapItem.Run_ItemTriggered(this, self => self.ItemTriggeredCore());

    private void ItemTriggeredCore()
    {
        PlayerController holder = WorldPlayers.Get(Owner);
        if (holder == null || trapPrefab == null || Runner == null || !HasStateAuthority) return;
        PlayerRef owner = Owner;
        Runner.Spawn(trapPrefab, holder.transform.position, holder.transform.rotation, null,
            (runner, obj) => obj.GetComponent<Trap>().Owner = owner);
    }
}
