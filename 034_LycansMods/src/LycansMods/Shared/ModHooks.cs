using UnityEngine;
using Fusion;

namespace LycansMods.Shared {
    /// <summary>Moment d'exécution d'un hook par rapport au code du jeu.</summary>
    public enum HookPhase {
        Before,
        After
    }

    /// <summary>Avis d'un mod sur la possibilité de se déplacer.</summary>
    public enum CanMoveDecision {
        NoOpinion,
        Allow,
        Deny
    }
}
