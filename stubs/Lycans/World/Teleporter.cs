// Stand-in for the game's Teleporter: a spot of a map where players are put when the game teleports them.
using UnityEngine;

public partial class Teleporter : MonoBehaviour
{
    public int MapID;
}
