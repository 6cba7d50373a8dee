// Stand-in for the game's SpyglassItem: a spyglass; used, its holder looks through it (zooms) or stops.
using Fusion;
using UnityEngine;

public partial class SpyglassItem : Item
{
    public override void ItemTriggered() => On.SpyglassItem.Run_ItemTriggered(this, self => self.ItemTriggeredCore());

    private void ItemTriggeredCore()
    {
        PlayerController holder = WorldPlayers.Get(Owner);
        if (holder != null) holder.IsZooming = !holder.IsZooming;
    }
}
