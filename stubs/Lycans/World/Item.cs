// Stand-in for the game's Item: the base of the items that lie on the map, that a player claims, holds
// and uses. Use flow: CanUseItem, then AnimationStarted; after triggerDelay ItemTriggered runs and the
// quantity goes down (the item is destroyed once empty when destroyWhenEmpty); AnimationEnded comes after
// animationDuration; a new use waits resetDelay. Nothing is drawn: a claimed item's renderers and collider are
// turned off (it leaves the map), and on again when it is dropped (its owner back to None).
using Fusion;
using UnityEngine;

public partial class Item : NetworkBehaviour
{
    // Prefab settings; an item sets its own in Spawned.
    public int initialQuantity = 1;
    public float triggerDelay;
    public float resetDelay;
    public float animationDuration;
    public bool destroyWhenEmpty = true;
    public Sprite sprite;
    public Collider itemCollider;
    public MeshRenderer[] meshRenderers;

    /// <summary>The player holding the item, None while it lies on the map (networked): the item shows on the map only then.</summary>
    public PlayerRef Owner
    {
        get => _owner;
        set
        {
            if (_owner == value) return;
            _owner = value;
            bool onMap = value == PlayerRef.None;
            if (itemCollider != null) itemCollider.enabled = onMap;
            if (meshRenderers != null)
                foreach (MeshRenderer renderer in meshRenderers)
                    if (renderer != null) renderer.enabled = onMap;
        }
    }
    private PlayerRef _owner;

    /// <summary>Uses left (networked, written by the state authority).</summary>
    public int ItemQuantity { get; set; }

    private bool _using;
    private bool _triggered;
    private TickTimer _triggerTimer;
    private TickTimer _animationTimer;
    private TickTimer _resetTimer;

    public override void Spawned()
    {
        if (HasStateAuthority) ItemQuantity = initialQuantity;
    }

    public virtual bool CanUseItem() => true;

    public virtual void ItemTriggered() { }

    /// <summary>The item was claimed (the game has already taken it off the map).</summary>
    public virtual void ItemCollected() { }

    public virtual void ItemCancelled() { }
    public virtual void AnimationStarted() { }
    public virtual void AnimationCancelled() { }
    public virtual void AnimationEnded() { }

    /// <summary>A player picks the item up: it becomes the item they hold.</summary>
    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void Rpc_ClaimItem(PlayerRef claimer) => On.Item.Run_Rpc_ClaimItem(this, claimer, (self, a0) => self.Rpc_ClaimItemCore(a0));

    private void Rpc_ClaimItemCore(PlayerRef claimer)
    {
        PlayerController player = WorldPlayers.Get(claimer);
        if (player == null || player.IsDead) return;
        // An item already held by someone else stays with them.
        if (Owner != PlayerRef.None && Owner != claimer) return;
        Owner = claimer;
        player.Item = this;
        ItemCollected();
    }

    /// <summary>Stand-in: the holder presses the use key (called by PlayerController.UseItem).</summary>
    internal void Use()
    {
        if (_using || ItemQuantity <= 0) return;
        if (Runner != null && !_resetTimer.ExpiredOrNotRunning(Runner)) return;
        if (!CanUseItem()) return;
        _using = true;
        _triggered = false;
        AnimationStarted();
        if (Runner == null || triggerDelay <= 0f) Trigger();
        else _triggerTimer = TickTimer.CreateFromSeconds(Runner, triggerDelay);
        if (!_using) return;
        if (Runner == null || animationDuration <= 0f) EndAnimation();
        else _animationTimer = TickTimer.CreateFromSeconds(Runner, animationDuration);
    }

    /// <summary>Stand-in: the use is interrupted (key released, item dropped) before it went off.</summary>
    internal void Cancel()
    {
        if (!_using) return;
        _using = false;
        if (!_triggered) ItemCancelled();
        AnimationCancelled();
    }

    public override void FixedUpdateNetwork()
    {
        if (!_using) return;
        if (!_triggered && _triggerTimer.Expired(Runner)) Trigger();
        if (_using && _triggered && _animationTimer.ExpiredOrNotRunning(Runner)) EndAnimation();
    }

    private void Trigger()
    {
        _triggered = true;
        ItemTriggered();
        if (HasStateAuthority || Object == null) ItemQuantity--;
        if (Runner != null) _resetTimer = TickTimer.CreateFromSeconds(Runner, resetDelay);
        if (ItemQuantity <= 0 && destroyWhenEmpty)
        {
            AnimationEnded();
            _using = false;
            DestroyItem();
        }
    }

    private void EndAnimation()
    {
        if (!_triggered) return;
        _using = false;
        AnimationEnded();
    }

    /// <summary>Removes the item from the game, and from its holder's hands.</summary>
    public void DestroyItem()
    {
        if (_using) Cancel();
        PlayerController holder = WorldPlayers.Get(Owner);
        if (holder != null && holder.Item == this) holder.Item = null;
        Owner = PlayerRef.None;
        if (Runner != null && Object != null) Runner.Despawn(Object);
        else Destroy(gameObject);
    }
}
