// Stand-in for the game's Door: a door that players open and close. A use swings it (IsMoving for
// moveDuration), unless it is locked. A padlock (LockItem) locks it with LockHp points; a key opens the lock.
using Fusion;
using UnityEngine;

public partial class Door : NetworkBehaviour
{
    /// <summary>Seconds a swing lasts.</summary>
    public float moveDuration = 0.5f;

    /// <summary>Points of a new padlock.</summary>
    public int maxLockHp = 3;

    /// <summary>True when the door stands open (networked).</summary>
    public bool IsOpen { get; set; }

    /// <summary>True while a padlock holds the door shut (networked).</summary>
    public bool IsLocked { get; set; }

    /// <summary>Points left to the padlock (networked).</summary>
    public int LockHp { get; set; }

    /// <summary>True while the door swings (networked).</summary>
    public bool IsMoving { get; set; }

    private TickTimer _moveTimer;

    /// <summary>A player (or None, the game itself) uses the door.</summary>
    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void Rpc_Interact(PlayerRef player) => On.Door.Run_Rpc_Interact(this, player, (self, a0) => self.Rpc_InteractCore(a0));

    private void Rpc_InteractCore(PlayerRef player)
    {
        if (IsLocked || IsMoving || (Object != null && !HasStateAuthority)) return;
        IsOpen = !IsOpen;
        if (Runner == null || moveDuration <= 0f) return;
        IsMoving = true;
        _moveTimer = TickTimer.CreateFromSeconds(Runner, moveDuration);
    }

    public override void FixedUpdateNetwork()
    {
        if (IsMoving && _moveTimer.Expired(Runner)) IsMoving = false;
    }
}
