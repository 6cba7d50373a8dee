// Stand-in for the game's Trap: a trap laid on the ground. The first living player who steps in is
// caught (TrappedPlayer, IsTrapped) until TrappedTimer runs out; the spent trap is then removed.
using Fusion;
using UnityEngine;

public partial class Trap : NetworkBehaviour
{
    /// <summary>Seconds a caught player stays held.</summary>
    public float trappedDuration = 10f;

    /// <summary>The player who laid the trap (networked).</summary>
    public PlayerRef Owner { get; set; }

    /// <summary>The player held by the trap, None while it is still armed (networked).</summary>
    public PlayerRef TrappedPlayer { get; set; }

    public TickTimer TrappedTimer { get; set; }

    public void OnTriggerEnter(Collider other) => On.Trap.Run_OnTriggerEnter(this, other, (self, a0) => self.OnTriggerEnterCore(a0));

    private void OnTriggerEnterCore(Collider other)
    {
        if (!HasStateAuthority || other == null || TrappedPlayer != PlayerRef.None) return;
        PlayerController victim = other.GetComponentInParent<PlayerController>();
        if (victim == null || victim.IsDead) return;
        TrappedPlayer = victim.Ref;
        TrappedTimer = TickTimer.CreateFromSeconds(Runner, trappedDuration);
        victim.IsTrapped = true;
    }

    public override void FixedUpdateNetwork()
    {
        if (!HasStateAuthority || TrappedPlayer == PlayerRef.None || !TrappedTimer.Expired(Runner)) return;
        Release();
        Runner.Despawn(Object);
    }

    /// <summary>A trap that goes (spent, or broken) lets its player go.</summary>
    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        Release();
    }

    private void Release()
    {
        PlayerController victim = WorldPlayers.Get(TrappedPlayer);
        if (victim != null) victim.IsTrapped = false;
        TrappedPlayer = PlayerRef.None;
        TrappedTimer = TickTimer.None;
    }
}
