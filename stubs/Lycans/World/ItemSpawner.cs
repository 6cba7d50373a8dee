// Stand-in for the game's ItemSpawner: a spot of a map where a hidden item may appear. GameManager locks a
// spot while an item spawned there lies on it.
using UnityEngine;

public partial class ItemSpawner : MonoBehaviour
{
    public int MapID;

    /// <summary>Stand-in: true while an item was spawned here this round.</summary>
    internal bool Locked;
}
