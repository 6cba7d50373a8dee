using Fusion;
using LycansMods.Shared;

namespace LycansMod.Moon
{
    /// <summary>
    /// État réseau de la phase de lune, porté par le carrier partagé : seule la phase se réplique
    /// (à la phase 0, nouvelle lune, la nuit est « la plus noire »). Rempli par l'autorité, lu
    /// par tous les clients — pas de RPC.
    /// </summary>
    [NetworkBehaviourWeaved(1)]
    public sealed class MoonState : NetworkBehaviour
    {
        // 0 = pas de lune posée ; la phase montrée est Stored - 1 (0 = nouvelle lune … 7).
        // Réplique = tous les clients lisent la phase (l'obscurité est locale à chacun).
        [Networked]
        [NetworkedWeaved(0, 1)]
        public unsafe int Stored
        {
            // Slot 0 of the single weaved word; its default 0 means no phase has been set yet.
            get { return NetworkedWeaving.GetInt(Ptr, 0); }
            set { NetworkedWeaving.SetInt(Ptr, 0, value); }
        }

        /// <summary>Phase posée par l'autorité (0 = nouvelle lune … 7), -1 si aucune.</summary>
        public int Phase
        {
            // -1 before the authority first writes a phase; callers must check it before indexing
            // Labels.
            get { return Stored - 1; }
        }
    }
}
