// Stand-in for the game's Effect: a timed effect (a potion's) put on one player. Init names the player and
// starts the timer; once spawned the effect is applied to the player; when EffectTimer runs out it is
// removed from them and the effect object goes.
using Fusion;
using UnityEngine;

public partial class Effect : NetworkBehaviour
{
    public enum EffectType
    {
        Positive,
        Negative,
        Neutral,
    }

    // Prefab settings.
    public string translateKey;
    public Color color = Color.white;
    public EffectType effectType;
    public float duration;

    /// <summary>The player under the effect (networked).</summary>
    public PlayerRef EffectPlayer { get; set; }

    /// <summary>Runs from Init for duration seconds (networked).</summary>
    public TickTimer EffectTimer { get; set; }

    private bool _applied;
    private bool _despawning;

    /// <summary>Puts the effect on a player, before it is spawned.</summary>
    public void Init(PlayerRef player)
    {
        EffectPlayer = player;
        EffectTimer = Runner != null ? TickTimer.CreateFromSeconds(Runner, duration) : TickTimer.None;
    }

    public string GetTranslateKey() => translateKey;

    public EffectType GetEffectType() => effectType;

    /// <summary>True once the effect is over and its object on the way out.</summary>
    public bool IsDespawning() => _despawning;

    public override void Spawned()
    {
        if (EffectPlayer == PlayerRef.None) return;
        if (!EffectTimer.IsRunning) EffectTimer = TickTimer.CreateFromSeconds(Runner, duration);
        _applied = true;
        PlayerEffectManager manager = Manager();
        if (manager != null && Object != null) manager.AddEffect(Object.Id);
        ApplyEffectToPlayerSpecific(EffectPlayer);
    }

    private PlayerEffectManager Manager()
    {
        PlayerController player = WorldPlayers.Get(EffectPlayer);
        return player != null ? player.PlayerEffectManager : null;
    }

    /// <summary>Takes the effect off its player: undone, and out of their list.</summary>
    private void TakeOff()
    {
        if (!_applied) return;
        _applied = false;
        RemoveEffectFromPlayerSpecific(EffectPlayer);
        PlayerEffectManager manager = Manager();
        if (manager != null && Object != null) manager.RemoveEffect(Object.Id);
    }

    public override void FixedUpdateNetwork()
    {
        if (!_despawning && EffectTimer.Expired(Runner)) End();
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        TakeOff();
    }

    /// <summary>What the effect does to the player when it starts.</summary>
    public virtual void ApplyEffectToPlayerSpecific(PlayerRef player) { }

    /// <summary>What the effect undoes on the player when it ends.</summary>
    public virtual void RemoveEffectFromPlayerSpecific(PlayerRef player) { }

    /// <summary>Stand-in: ends the effect now (timer out, or taken off the player).</summary>
    internal void End()
    {
        if (_despawning) return;
        _despawning = true;
        TakeOff();
        if (Runner != null && Object != null && HasStateAuthority) Runner.Despawn(Object);
    }
}
