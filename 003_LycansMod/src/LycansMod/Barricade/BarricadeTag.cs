using UnityEngine;

namespace LycansMod.Barricade
{
    /// <summary>Marque le visuel d'une barricade avec son emplacement (index dans Spots.All).</summary>
    internal sealed class BarricadeTag : MonoBehaviour
    {
        public int Index;
    }
}
