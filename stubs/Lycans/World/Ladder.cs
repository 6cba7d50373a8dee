// Stand-in for the game's Ladder: a ladder players climb; a request puts the player on it (IsClimbing).
using Fusion;
using UnityEngine;

public partial class Ladder : NetworkBehaviour
{
    /// <summary>A player asks to climb the ladder.</summary>
    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void Rpc_RequestClimb(PlayerRef player) => On.Ladder.Run_Rpc_RequestClimb(this, player, (self, a0) => self.Rpc_RequestClimbCore(a0));

    private void Rpc_RequestClimbCore(PlayerRef player)
    {
        PlayerController climber = WorldPlayers.Get(player);
        if (climber == null || climber.IsDead) return;
        climber.IsClimbing = true;
    }
}
