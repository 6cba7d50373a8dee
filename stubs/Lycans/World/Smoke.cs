// Stand-in for the game's Smoke: a cloud of smoke let out by a smoke bomb; it lasts a while, then goes.
using Fusion;
using UnityEngine;

public partial class Smoke : NetworkBehaviour
{
    public float duration = 15f;

    private TickTimer _lifeTimer;

    public void Init(Vector3 position)
    {
        transform.position = position;
        if (Runner != null) _lifeTimer = TickTimer.CreateFromSeconds(Runner, duration);
    }

    public override void Spawned()
    {
        if (!_lifeTimer.IsRunning) _lifeTimer = TickTimer.CreateFromSeconds(Runner, duration);
    }

    public override void FixedUpdateNetwork()
    {
        if (HasStateAuthority && _lifeTimer.Expired(Runner)) Runner.Despawn(Object);
    }
}
