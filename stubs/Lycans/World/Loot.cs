// Stand-in for the game's Loot: food lying on a map. It is available until a player collects it; collecting
// adds its score to the team score and its hunger to the collector (up to the game's maximum). While it is
// not available it is hidden and cannot be hit (its renderers and collider are off).
using Fusion;
using UnityEngine;

public partial class Loot : NetworkBehaviour
{
    // Prefab settings.
    /// <summary>0 common … 3 gold.</summary>
    public int rarity;
    public int mapID;
    public MeshCollider _meshCollider;
    [SerializeField] private int scoreValue = 1;
    [SerializeField] private int hungerValue = 10;

    private NetworkBool _available = true;

    public int ScoreValue { get => scoreValue; private set => scoreValue = value; }

    public int HungerValue { get => hungerValue; private set => hungerValue = value; }

    /// <summary>True while the loot lies on the map, false once collected (networked).</summary>
    public NetworkBool Available
    {
        get => _available;
        set
        {
            _available = value;
            if (_meshCollider != null) _meshCollider.enabled = value;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = value;
        }
    }

    /// <summary>Colour of the loot's rarity.</summary>
    public Color RarityColor
    {
        get
        {
            switch (rarity)
            {
                case 0: return Color.white;
                case 1: return new Color(0.3f, 0.8f, 0.3f);
                case 2: return new Color(0.3f, 0.5f, 1f);
                default: return new Color(1f, 0.8f, 0.2f);
            }
        }
    }

    public int GetMapID() => mapID;

    /// <summary>A player collects the loot.</summary>
    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void Rpc_Collect(PlayerRef actor) => On.Loot.Run_Rpc_Collect(this, actor, (self, a0) => self.Rpc_CollectCore(a0));

    private void Rpc_CollectCore(PlayerRef actor)
    {
        if (!Available || (Object != null && !HasStateAuthority)) return;
        PlayerController player = WorldPlayers.Get(actor);
        GameManager game = GameManager.Instance;
        if (player == null || player.IsDead || game == null) return;
        Available = false;
        game.Score += ScoreValue;
        player.Hunger = Mathf.Clamp(player.Hunger + HungerValue, 0f, game.MaxHunger);
    }
}
