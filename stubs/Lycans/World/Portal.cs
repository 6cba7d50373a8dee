// Stand-in for the game's Portal: an arch that opens for a while, then closes again. ActivationTimer counts the
// wait while it is closed (activationDelay) and the time it stays open (openDuration). A player who walks into
// the open portal comes out at another portal of the map, and the portal closes behind them.
using System.Linq;
using Fusion;
using UnityEngine;

public partial class Portal : NetworkBehaviour
{
    public float activationDelay = 120f;
    public float openDuration = 20f;

    /// <summary>The portal's light and particles, shown while it is open.</summary>
    public GameObject portalEffects;

    /// <summary>True while the portal is open (networked).</summary>
    public bool Active { get; set; }

    public TickTimer ActivationTimer { get; set; }

    public override void Spawned()
    {
        ResetPortal();
    }

    /// <summary>Closes the portal and starts its wait again.</summary>
    public void ResetPortal()
    {
        Active = false;
        if (portalEffects != null) portalEffects.SetActive(false);
        if (Runner != null) StartActivationTimer();
    }

    public void StartActivationTimer() => On.Portal.Run_StartActivationTimer(this, self => self.StartActivationTimerCore());

    private void StartActivationTimerCore()
    {
        ActivationTimer = TickTimer.CreateFromSeconds(Runner, Active ? openDuration : activationDelay);
    }

    public override void FixedUpdateNetwork() => On.Portal.Run_FixedUpdateNetwork(this, self => self.FixedUpdateNetworkCore());

    private void FixedUpdateNetworkCore()
    {
        if (!HasStateAuthority || !ActivationTimer.Expired(Runner)) return;
        Active = !Active;
        if (Active) Rpc_DisplayLight();
        else if (portalEffects != null) portalEffects.SetActive(false);
        StartActivationTimer();
    }

    /// <summary>Shows the open portal's light to everyone.</summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public void Rpc_DisplayLight()
    {
        if (portalEffects != null) portalEffects.SetActive(true);
    }

    public void OnTriggerEnter(Collider other) => On.Portal.Run_OnTriggerEnter(this, other, (self, a0) => self.OnTriggerEnterCore(a0));

    private void OnTriggerEnterCore(Collider other)
    {
        if (!HasStateAuthority || !Active || other == null) return;
        PlayerController player = other.GetComponentInParent<PlayerController>();
        if (player == null || player.IsDead) return;
        Portal[] others = FindObjectsOfType<Portal>().Where(p => p != this).ToArray();
        if (others.Length > 0)
        {
            Transform exit = others[Random.Range(0, others.Length)].transform;
            player.CharacterMovementHandler.TeleportData = new NetworkTeleportData(exit.position + exit.forward * 2f, exit.rotation, true);
        }
        Active = false;
        if (portalEffects != null) portalEffects.SetActive(false);
        StartActivationTimer();
    }
}
