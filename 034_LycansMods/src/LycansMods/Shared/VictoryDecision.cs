using UnityEngine;
using Fusion;

namespace LycansMods.Shared {
    /// <summary>Décision rendue par un mod sur la fin de partie.</summary>
    public enum VictoryDecision {
        /// <summary>Aucun avis : LMM et les mods moins prioritaires décident.</summary>
        NoOpinion,
        /// <summary>Forcer la continuation malgré une condition de fin atteinte.</summary>
        Continue,
        /// <summary>Forcer la fin de partie côté villageois.</summary>
        Village,
        /// <summary>Forcer la fin de partie côté loups.</summary>
        Wolves
    }
}
