// Stand-in for the game's SmokeItem: a smoke bomb; used, it lets out a cloud of smoke where its holder stands.
using Fusion;
using UnityEngine;

public partial class SmokeItem : Item
{
    /// <summary>The smoke cloud spawned on use (a network object carrying a Smoke).</summary>
    public NetworkObject smokePrefab;

    public override void ItemTriggered() => On.SmokeItem.Run_ItemTriggered(this, self => self.ItemTriggeredCore());

    private void ItemTriggeredCore()
    {
        PlayerController holder = WorldPlayers.Get(Owner);
        if (holder == null || smokePrefab == null || Runner == null || !HasStateAuthority) return;
        Vector3 at = holder.transform.position;
        Runner.Spawn(smokePrefab, at, Quaternion.identity, null, (runner, obj) =>
        {
            Smoke smoke = obj.GetComponent<Smoke>();
            if (smoke != null) smoke.Init(at);
        });
    }
}
