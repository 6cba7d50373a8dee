using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.BatsMod;

// Network state of the swarms, written by the host and read by every client.
// Word 0 holds Count; swarm i occupies words Base(i) .. Base(i) + 6:
// position x/y/z (float bits), mode, target index, seed and bat count.
[NetworkBehaviourWeaved(65)]
public sealed unsafe class BatState : NetworkBehaviour
{
    /// <summary>
    /// Slots are 8 words apart and word 0 is Count, so 8 slots end at word 64. This matches the 65
    /// words weaved above.
    /// </summary>
    public const int MaxSwarms = 8;

    /// <summary>
    /// Swarm modes, stored as an int in word 3 of each slot.
    /// </summary>
    public const int Roam = 0;
    public const int Swoop = 1;
    public const int Berserk = 2;
    public const int Flee = 3;

    /// <summary>
    /// Readers should look only at slots below Count.
    /// </summary>
    [Networked, NetworkedWeaved(0, 1)]
    public int Count { get => NetworkedWeaving.GetInt(Ptr, 0); set => NetworkedWeaving.SetInt(Ptr, 0, value); }

    // First word of slot `i`.
    private static int Base(int i) => 1 + 8 * i;

    public Vector3 Position(int i) => new(
        NetworkedWeaving.GetFloat(Ptr, Base(i)),
        NetworkedWeaving.GetFloat(Ptr, Base(i) + 1),
        NetworkedWeaving.GetFloat(Ptr, Base(i) + 2));

    public int Mode(int i) => NetworkedWeaving.GetInt(Ptr, Base(i) + 3);
    public int Target(int i) => NetworkedWeaving.GetInt(Ptr, Base(i) + 4);
    public int Seed(int i) => NetworkedWeaving.GetInt(Ptr, Base(i) + 5);

    /// How many bats are drawn for swarm `i`.
    public int Bats(int i) => NetworkedWeaving.GetInt(Ptr, Base(i) + 6);

    /// <summary>
    /// Writes every field of slot i. The host calls it, and i must stay below MaxSwarms or the
    /// write lands outside the 65 weaved words.
    /// </summary>
    public void Write(int i, Vector3 position, int mode, int target, int seed, int bats)
    {
        NetworkedWeaving.SetInt(Ptr, Base(i) + 6, bats);
        NetworkedWeaving.SetFloat(Ptr, Base(i), position.x);
        NetworkedWeaving.SetFloat(Ptr, Base(i) + 1, position.y);
        NetworkedWeaving.SetFloat(Ptr, Base(i) + 2, position.z);
        NetworkedWeaving.SetInt(Ptr, Base(i) + 3, mode);
        NetworkedWeaving.SetInt(Ptr, Base(i) + 4, target);
        NetworkedWeaving.SetInt(Ptr, Base(i) + 5, seed);
    }
}
