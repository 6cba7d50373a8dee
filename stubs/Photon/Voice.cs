// Stand-in for Photon Voice: the voice client's connection and the recorder's interest group (the channel the
// local player talks on). Nothing is recorded or sent: one local peer.
using UnityEngine;

namespace Photon.Voice
{
    public partial class LoadBalancingTransport
    {
        /// <summary>In a voice room (the session's voice room once the game runs).</summary>
        public bool InRoom { get; set; }
    }
}

namespace Photon.Voice.Unity
{
    public partial class VoiceConnection : MonoBehaviour
    {
        public LoadBalancingTransport Client { get; } = new LoadBalancingTransport();
    }

    public partial class Recorder : MonoBehaviour
    {
        /// <summary>The channel the recorded voice is sent on (0: everyone).</summary>
        public byte InterestGroup { get; set; }
    }
}
