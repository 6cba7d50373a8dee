using Fusion;
using UnityEngine;

namespace LycansMods.Shared {
    /// <summary>État du protocole : en attente, vote, décidée.</summary>
    public enum ProposalStatus {
        Empty,
        PendingHost,
        Voting,
        Accepted,
        Rejected
    }
}
