// Stand-in for the game's voice chat: VoiceManager holds the Photon Voice connection and recorder, and the voice
// channels the local player listens to; each player's VoiceSpeaker follows its player. No sound is played.
using System.Collections.Generic;
using Photon.Voice.Unity;
using UnityEngine;

public partial class VoiceManager : MonoBehaviour
{
    public VoiceConnection VoiceConn;
    public Recorder Rec;
    private readonly HashSet<byte> _listened = new HashSet<byte>();

    private void Awake()
    {
        if (VoiceConn == null) VoiceConn = GetComponent<VoiceConnection>() ?? gameObject.AddComponent<VoiceConnection>();
        if (Rec == null) Rec = GetComponent<Recorder>() ?? gameObject.AddComponent<Recorder>();
        GameManager.VoiceManager = this;
    }

    private void OnDestroy() { if (GameManager.VoiceManager == this) GameManager.VoiceManager = null; }

    /// <summary>The channels (interest groups) this machine hears.</summary>
    public IEnumerable<byte> ListenChannels => _listened;

    public void JoinListenChannel(byte group) { _listened.Add(group); }
    public void ClearListenChannel(byte group) { _listened.Remove(group); }
}

public partial class VoiceSpeaker : MonoBehaviour
{
    public PlayerController _playerController;

    private void Awake()
    {
        if (_playerController == null) _playerController = GetComponentInParent<PlayerController>();
    }

    private void Update() => On.VoiceSpeaker.Run_Update(this, self => self.UpdateCore());

    private void UpdateCore()
    {
        if (_playerController != null) transform.position = _playerController.transform.position;
    }
}
