/*
 * Holds the Rat's four networked values in Fusion's weaved state block, one word each at offsets 0
 * to 3, accessed through shared pointer helpers. The plugin writes them where it has state
 * authority or runs server hooks, and peers read them for role checks and display.
 */
using Fusion;

namespace LycansMod.Rat
{
    /// <summary>État synchronisé du Rat.</summary>
    [NetworkBehaviourWeaved(4)]
    public sealed class RatState : NetworkBehaviour
    {
        [Networked, NetworkedWeaved(0, 1)]
        public unsafe bool Enabled
        {
            // Offset 0; copied from config by the state authority each frame.
            get { return LycansMods.Shared.NetworkedWeaving.GetBool(Ptr, 0); }
            set { LycansMods.Shared.NetworkedWeaving.SetBool(Ptr, 0, value); }
        }

        [Networked, NetworkedWeaved(1, 1)]
        public unsafe int Score
        {
            // Offset 1; grows with loot and resets at round start.
            get { return LycansMods.Shared.NetworkedWeaving.GetInt(Ptr, 1); }
            set { LycansMods.Shared.NetworkedWeaving.SetInt(Ptr, 1, value); }
        }

        [Networked, NetworkedWeaved(2, 1)]
        public unsafe int MaxScore
        {
            get { return LycansMods.Shared.NetworkedWeaving.GetInt(Ptr, 2); }
            set { LycansMods.Shared.NetworkedWeaving.SetInt(Ptr, 2, value); }
        }

        /// <summary>0 = en récolte, 1 = objectif atteint, 2 = meeting survécu, 3 = victoire rendue.</summary>
        [Networked, NetworkedWeaved(3, 1)]
        public unsafe int Stage
        {
            // Offset 3; advanced by loot and meeting checks.
            get { return LycansMods.Shared.NetworkedWeaving.GetInt(Ptr, 3); }
            set { LycansMods.Shared.NetworkedWeaving.SetInt(Ptr, 3, value); }
        }
    }
}
