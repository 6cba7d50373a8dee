using Fusion;
using LycansMods.Shared;

namespace LycansMod.Halloween
{
    /// <summary>
    /// État réseau de la saison Halloween, porté par le carrier partagé : l'autorité y recopie
    /// son réglage « Active », tous les pairs le lisent — pas de RPC.
    /// </summary>
    [NetworkBehaviourWeaved(1)]
    public sealed class HalloweenState : NetworkBehaviour
    {
        // Un seul mot tissé ; 0 (faux) tant que l'autorité n'a rien écrit.
        [Networked]
        [NetworkedWeaved(0, 1)]
        public unsafe bool Active
        {
            get { return NetworkedWeaving.GetBool(Ptr, 0); }
            set { NetworkedWeaving.SetBool(Ptr, 0, value); }
        }
    }
}
