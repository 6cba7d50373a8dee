using UnityEngine;

namespace LycansMod.ChalkItem
{
    /// <summary>Marks a poster object with its slot.</summary>
    internal sealed class PosterTag : MonoBehaviour
    {
        /// <summary>
        /// Slot number of the poster this object shows.
        /// </summary>
        public int Slot;
    }
}
