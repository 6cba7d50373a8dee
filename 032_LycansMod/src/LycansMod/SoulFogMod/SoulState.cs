/*
 * Replicated fog state in 61 words: word 0 holds Until, then each player slot has five words for
 * x, y, z, killer yaw and a presence flag. The state-authority peer writes through Set, Clear and
 * Until, and every peer reads through Has, Where and KillerYaw.
 */
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.SoulFogMod;

/// État réseau du brouillard : jusqu'à quand se lève-t-il, et pour chaque mort où
/// il est tombé et d'où venait le coup (-999 si inconnu).
[NetworkBehaviourWeaved(SoulState.Words)]
public sealed class SoulState : NetworkBehaviour
{
    public const int MaxPlayers = 12;
    // until + MaxPlayers * (3 coords + yaw + present).
    public const int Words = 1 + MaxPlayers * 5;

    /// <summary>
    /// First word of slot i. Slot 2 starts at 11, so its yaw is word 14 and its flag word 15.
    /// </summary>
    private static int Base(int i) => 1 + i * 5;

    [Networked]
    [NetworkedWeaved(0, 1)]
    public unsafe float Until
    {
        get => NetworkedWeaving.GetFloat(Ptr, 0);
        set => NetworkedWeaving.SetFloat(Ptr, 0, value);
    }

    public unsafe bool Has(int i) => i >= 0 && i < MaxPlayers && NetworkedWeaving.GetInt(Ptr, Base(i) + 4) != 0;
    public unsafe Vector3 Where(int i) => new Vector3(NetworkedWeaving.GetFloat(Ptr, Base(i)), NetworkedWeaving.GetFloat(Ptr, Base(i) + 1), NetworkedWeaving.GetFloat(Ptr, Base(i) + 2));
    public unsafe float KillerYaw(int i) => NetworkedWeaving.GetFloat(Ptr, Base(i) + 3);

    public unsafe void Set(int i, Vector3 at, float yaw)
    {
        if (i < 0 || i >= MaxPlayers)
        {
            return;
        }
        NetworkedWeaving.SetFloat(Ptr, Base(i), at.x);
        NetworkedWeaving.SetFloat(Ptr, Base(i) + 1, at.y);
        NetworkedWeaving.SetFloat(Ptr, Base(i) + 2, at.z);
        NetworkedWeaving.SetFloat(Ptr, Base(i) + 3, yaw);
        NetworkedWeaving.SetInt(Ptr, Base(i) + 4, 1);
    }

    /// <summary>
    /// Only the flag is reset; the old position stays until Set overwrites it.
    /// </summary>
    public unsafe void Clear(int i)
    {
        if (i >= 0 && i < MaxPlayers)
        {
            NetworkedWeaving.SetInt(Ptr, Base(i) + 4, 0);
        }
    }
}
