// Stand-in for the game's GameManager: the networked game session (one per running game).
using Fusion;
using UnityEngine;

public class GameManager : NetworkBehaviour
{
    public static GameManager Instance { get; private set; }

    public override void Spawned() => On.GameManager.Run_Spawned(this, self => self.SpawnedCore());

    private void SpawnedCore()
    {
        Instance = this;
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        if (Instance == this) Instance = null;
    }
}
