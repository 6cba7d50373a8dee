using UnityEngine;
using Fusion;
using LycansMods.Shared;
using static LycansMods.Shared.NetworkedWeaving;

namespace LycansMod.Mimic
{
    /// <summary>Current mimics, plus who a freshly killed one is still chewing.</summary>
    [NetworkBehaviourWeaved(3)]
    public sealed class MimicState : NetworkBehaviour
    {
        /// <summary>Bit set per mimicked chest index.</summary>
        public unsafe int Mask { get => GetInt(Ptr, 0); set => SetInt(Ptr, 0, value); }
        /// <summary>Player held in the jaws for a moment, -1 for nobody. Stored +1.</summary>
        public unsafe int HeldPlayer { get => GetInt(Ptr, 1) - 1; set => SetInt(Ptr, 1, value + 1); }
        /// <summary>Simulation time the bite gives up, clients take their cue from this.</summary>
        public unsafe float ReleaseAt { get => GetFloat(Ptr, 2); set => SetFloat(Ptr, 2, value); }

        /// <summary>
        /// Indices outside 0..31 are never mimics because the mask is a single 32-bit int.
        /// </summary>
        public bool IsMimic(int chest) => chest >= 0 && chest < 32 && (Mask & (1 << chest)) != 0;
        public void SetMimic(int chest, bool value)
        {
            if (chest < 0 || chest >= 32) return;
            // Bit 31 makes Mask negative; that is still a valid set and IsMimic reads it
            // correctly.
            Mask = value ? Mask | (1 << chest) : Mask & ~(1 << chest);
        }
        /// <summary>True while the player should still be held by the mimic's jaws.</summary>
        public bool Holds(int playerIndex) =>
            HeldPlayer == playerIndex && Runner != null && Runner.SimulationTime < ReleaseAt;
    }
}
