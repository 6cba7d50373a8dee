// Stand-in for the game's PlayerEffectManager: the potion effects on one player. The game's effects set the flags
// while they last; the effects list holds the networked effects acting on the player.
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

public partial class PlayerEffectManager : MonoBehaviour
{
    public bool Invisible;
    public bool Paranoia;
    public bool BonusSpeed;
    /// <summary>The light a glowing player gives off.</summary>
    public Light glowingLight;
    private readonly List<NetworkId> _effects = new List<NetworkId>();

    public void AddEffect(NetworkId effect) { if (!_effects.Contains(effect)) _effects.Add(effect); }
    /// <summary>Takes an effect off the player: it ends now (undone, its object despawned).</summary>
    public void RemoveEffect(NetworkId effect)
    {
        _effects.Remove(effect);
        FindObjectsOfType<Effect>().FirstOrDefault(e => e.Object != null && e.Object.Id == effect)?.End();
    }
}
