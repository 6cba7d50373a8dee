/*
 * Lets a hunter's shot break a trap across the network. A peer calls TryHandleShot on the trap's
 * TrapRpcExtended. If that peer holds state authority on the trap, it breaks it at once; otherwise
 * it sends Rpc_RequestBreakTrap with the trap's position and the shooter's ref. The server then
 * finds the trap by position, checks the shooter and calls TryHandleShot on its own copy. Breaking
 * either zeroes a running trapped timer or despawns the trap, and it always unloads the gun.
 */
using System.Linq;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.HunterCanShotTrap
{
    /// <summary>Vit sur chaque hôte, routé par <see cref="LycansMods.Shared.ModNetworkHub"/>.</summary>
    public sealed class TrapBreakRouter : NetworkBehaviour
    {
        /// <summary>
        /// Set in Spawned, so it stays null until the router has spawned on this peer.
        /// </summary>
        public static TrapBreakRouter Instance { get; private set; }

        public override void Spawned()
        {
            Instance = this;
            LycansMods.Shared.Log.Info("[TrapBreakRouter] Spawned.");
        }

        [Rpc]
        public static void Rpc_RequestBreakTrap(NetworkRunner runner, Vector3 trapPosition, PlayerRef shooterRef, RpcInfo info = default)
        {
            // Only the server acts on the request, and any other peer receiving it returns
            // silently.
            if (!runner.IsServer)
            {
                return;
            }

            try
            {
                // Only a position travels in the RPC, so the trap is matched by the nearest world
                // position. For example, a trap 0.4 units away wins over one 2 units away.
                Trap trap = UnityEngine.Object.FindObjectsOfType<Trap>()
                    .OrderBy(t => Vector3.Distance(t.transform.position, trapPosition))
                    .FirstOrDefault();

                // If even the nearest trap is farther than 1.25 units, it counts as no match,
                // which rejects a stale or wrong position.
                if (trap == null || Vector3.Distance(trap.transform.position, trapPosition) > 1.25f)
                {
                    LycansMods.Shared.Log.Warning("[TrapBreakRouter] Rpc_RequestBreakTrap : aucun piège proche de " + trapPosition);
                    return;
                }

                PlayerController shooter = PlayerRegistry.GetPlayer(shooterRef);
                // Un client ne tire qu'en son nom : le tireur annoncé doit être l'expéditeur (aucun quand c'est l'hôte).
                if (shooter == null
                    || (info.Source.IsRealPlayer && info.Source != shooterRef)
                    || shooter.Role != PlayerController.PlayerRole.Hunter
                    || !shooter.IsGunLoaded)
                {
                    LycansMods.Shared.Log.Warning("[TrapBreakRouter] Rpc_RequestBreakTrap : tireur invalide " + shooterRef);
                    return;
                }

                // The component is added on demand, so traps spawned without it can still be
                // handled.
                TrapRpcExtended rpc = trap.GetComponent<TrapRpcExtended>() ?? trap.gameObject.AddComponent<TrapRpcExtended>();
                bool handled = rpc.TryHandleShot(shooter);
                LycansMods.Shared.Log.Info("[TrapBreakRouter] Rpc_RequestBreakTrap handled=" + handled + " trap=" + trap.gameObject.name);
            }
            catch (System.Exception ex)
            {
                LycansMods.Shared.Log.Error("[TrapBreakRouter] Rpc_RequestBreakTrap a échoué : " + ex);
            }
        }
    }

    internal sealed class TrapRpcExtended : MonoBehaviour
    {
        private Trap _trap;

        private void Awake()
        {
            _trap = GetComponent<Trap>();
        }

        public bool TryHandleShot(PlayerController shooter)
        {
            if (_trap == null || shooter == null)
            {
                return false;
            }

            // Only the authority changes the networked state itself. A peer without authority just
            // asks, and a true result then means the request was sent, not that the trap broke.
            if (_trap.HasStateAuthority)
            {
                return BreakTrapFromShot(shooter);
            }

            // Le modèle réel est possédé par l'hôte : c'est l'autorité qui détient l'état.
            NetworkRunner runner = GameManager.Instance?.Runner;
            if (runner == null)
            {
                LycansMods.Shared.Log.Warning("[TrapRpcExtended] Runner manquant.");
                return false;
            }

            TrapBreakRouter.Rpc_RequestBreakTrap(runner, _trap.transform.position, shooter.Ref);
            LycansMods.Shared.Log.Info("[TrapRpcExtended] Demande de casse envoyée à l'autorité.");
            return true;
        }

        private bool BreakTrapFromShot(PlayerController shooter)
        {
            // A running trapped timer is expired by resetting it to zero seconds, which leaves the
            // trap in place. Otherwise the trap object itself is despawned. Either way the shot
            // spends the gun's load.
            if (_trap.TrappedTimer.IsRunning)
            {
                _trap.TrappedTimer = TickTimer.CreateFromSeconds(_trap.Runner, 0f);
                shooter.IsGunLoaded = false;
                LycansMods.Shared.Log.Info("[TrapRpcExtended] Minuteur du piège remis à 0.");
                return true;
            }

            GameManager.Instance.Runner.Despawn(_trap.Object, false);
            shooter.IsGunLoaded = false;
            LycansMods.Shared.Log.Info("[TrapRpcExtended] Piège détruit.");
            return true;
        }
    }
}
