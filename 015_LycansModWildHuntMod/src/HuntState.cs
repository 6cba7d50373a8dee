/*
 * Holds the replicated state of one hunt event as a fixed block of 35 words on a Fusion network
 * object. Typed properties read and write fixed word offsets through NetworkedWeaving. Each vector
 * spans three consecutive float words, and each player's stun time takes one word per slot
 * starting at word 9. Target and Sacrificer are stored offset by one, so a zeroed block reads them
 * back as -1.
 */
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.WildHuntMod
{
    // Layout: 0:Phase 1:RideAt 2-4:From 5-7:To 8:Seed 9-20:per-player stun-until 21-23:Pack 24:Yaw 25:Target 26:EndAt 27:LeaveAt 28-30:Ferry 31:FerryYaw 32:FerryOn 33:Sacrificer 34:FerryAt.
    [NetworkBehaviourWeaved(Words)]
    public sealed class HuntState : NetworkBehaviour
    {
        /// <summary>
        /// Sizes the stun slots: words 9 through 20 hold players 0 to 11. Raising this value
        /// without moving P would make the last slots overlap the pack position at word 21.
        /// </summary>
        public const int MaxPlayers = 12;
        /// <summary>
        /// The number of replicated words. Any index at or beyond it falls outside the replicated
        /// block.
        /// </summary>
        public const int Words = 35;
        public const int Idle = 0, Warning = 1, Riding = 2, Leaving = 3, Ferry = 4;
        /// <summary>
        /// Base offsets for the pack block (words 21 to 26) and the ferry block (words 28 to 34).
        /// LeaveAt sits between them at the literal word 27.
        /// </summary>
        private const int P = 21, F = 28;

        [Networked][NetworkedWeaved(0, 1)] public unsafe int Phase
        { get => NetworkedWeaving.GetInt(Ptr, 0); set => NetworkedWeaving.SetInt(Ptr, 0, value); }
        [Networked][NetworkedWeaved(1, 1)] public unsafe float RideAt
        { get => NetworkedWeaving.GetFloat(Ptr, 1); set => NetworkedWeaving.SetFloat(Ptr, 1, value); }
        [Networked][NetworkedWeaved(8, 1)] public unsafe int Seed
        { get => NetworkedWeaving.GetInt(Ptr, 8); set => NetworkedWeaving.SetInt(Ptr, 8, value); }
        /// <summary>
        /// The getter rebuilds the vector from three separate float reads at words 2 to 4, and the
        /// setter writes the three components one at a time.
        /// </summary>
        public unsafe Vector3 From
        {
            get => new Vector3(NetworkedWeaving.GetFloat(Ptr, 2), NetworkedWeaving.GetFloat(Ptr, 3),
                NetworkedWeaving.GetFloat(Ptr, 4));
            set { NetworkedWeaving.SetFloat(Ptr, 2, value.x); NetworkedWeaving.SetFloat(Ptr, 3, value.y);
                NetworkedWeaving.SetFloat(Ptr, 4, value.z); }
        }
        public unsafe Vector3 To
        {
            get => new Vector3(NetworkedWeaving.GetFloat(Ptr, 5), NetworkedWeaving.GetFloat(Ptr, 6),
                NetworkedWeaving.GetFloat(Ptr, 7));
            set { NetworkedWeaving.SetFloat(Ptr, 5, value.x); NetworkedWeaving.SetFloat(Ptr, 6, value.y);
                NetworkedWeaving.SetFloat(Ptr, 7, value.z); }
        }
        public unsafe float StunUntil(int player)
        {
            // Out-of-range indices read as 0 instead of reaching a neighbouring field. For
            // example, player 12 would map to word 21, the pack's x component.
            if (player < 0 || player >= MaxPlayers) return 0f;
            return NetworkedWeaving.GetFloat(Ptr, 9 + player);
        }
        public unsafe void SetStunUntil(int player, float until)
        {
            // Out-of-range writes are dropped without error, for the same reason the getter guards
            // its index.
            if (player >= 0 && player < MaxPlayers) NetworkedWeaving.SetFloat(Ptr, 9 + player, until);
        }
        public unsafe Vector3 PackPos
        {
            get => new Vector3(NetworkedWeaving.GetFloat(Ptr, P), NetworkedWeaving.GetFloat(Ptr, P + 1),
                NetworkedWeaving.GetFloat(Ptr, P + 2));
            set { NetworkedWeaving.SetFloat(Ptr, P, value.x); NetworkedWeaving.SetFloat(Ptr, P + 1, value.y);
                NetworkedWeaving.SetFloat(Ptr, P + 2, value.z); }
        }
        [Networked][NetworkedWeaved(P + 3, 1)] public unsafe float Yaw
        { get => NetworkedWeaving.GetFloat(Ptr, P + 3); set => NetworkedWeaving.SetFloat(Ptr, P + 3, value); }
        [Networked][NetworkedWeaved(P + 4, 1)] public unsafe int Target
        { get => NetworkedWeaving.GetInt(Ptr, P + 4) - 1; set => NetworkedWeaving.SetInt(Ptr, P + 4, value + 1); }
        [Networked][NetworkedWeaved(P + 5, 1)] public unsafe float EndAt
        { get => NetworkedWeaving.GetFloat(Ptr, P + 5); set => NetworkedWeaving.SetFloat(Ptr, P + 5, value); }
        [Networked][NetworkedWeaved(27, 1)] public unsafe float LeaveAt
        { get => NetworkedWeaving.GetFloat(Ptr, 27); set => NetworkedWeaving.SetFloat(Ptr, 27, value); }
        public unsafe Vector3 FerryPos
        {
            get => new Vector3(NetworkedWeaving.GetFloat(Ptr, F), NetworkedWeaving.GetFloat(Ptr, F + 1),
                NetworkedWeaving.GetFloat(Ptr, F + 2));
            set { NetworkedWeaving.SetFloat(Ptr, F, value.x); NetworkedWeaving.SetFloat(Ptr, F + 1, value.y);
                NetworkedWeaving.SetFloat(Ptr, F + 2, value.z); }
        }
        [Networked][NetworkedWeaved(F + 3, 1)] public unsafe float FerryYaw
        { get => NetworkedWeaving.GetFloat(Ptr, F + 3); set => NetworkedWeaving.SetFloat(Ptr, F + 3, value); }
        [Networked][NetworkedWeaved(F + 4, 1)] public unsafe bool FerryOn
        {
            // Any nonzero word reads as true, while the setter writes only 1 or 0.
            get => NetworkedWeaving.GetInt(Ptr, F + 4) != 0;
            set => NetworkedWeaving.SetInt(Ptr, F + 4, value ? 1 : 0);
        }
        [Networked][NetworkedWeaved(F + 5, 1)] public unsafe int Sacrificer
        { get => NetworkedWeaving.GetInt(Ptr, F + 5) - 1; set => NetworkedWeaving.SetInt(Ptr, F + 5, value + 1); }
        [Networked][NetworkedWeaved(F + 6, 1)] public unsafe float FerryAt
        { get => NetworkedWeaving.GetFloat(Ptr, F + 6); set => NetworkedWeaving.SetFloat(Ptr, F + 6, value); }
    }
}
