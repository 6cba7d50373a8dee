// Stand-in for the game's collection helpers.
using System.Collections.Generic;

namespace Helpers.Collections
{
    public static partial class CollectionsUtil
    {
        /// <summary>count different elements of the list, taken at random (the list is left as it is).</summary>
        public static List<T> Grab<T>(List<T> list, int count)
        {
            var left = new List<T>(list);
            var taken = new List<T>();
            while (taken.Count < count && left.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, left.Count);
                taken.Add(left[index]);
                left.RemoveAt(index);
            }
            return taken;
        }
    }
}
