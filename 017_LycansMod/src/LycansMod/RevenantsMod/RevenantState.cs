/*
 * Keeps revenant data for up to 12 players in a fixed block of 73 networked words that Fusion
 * weaves into the behaviour. Word 0 holds the shared Until float, each player slot takes five
 * words after it, and one slow-down end time per slot follows. Accessors compute word offsets from
 * a slot index and read or write them through NetworkedWeaving on Ptr.
 */
using Fusion;
using LycansMods.Shared;

namespace LycansMod.RevenantsMod
{
    // État réseau des Revenants : position, yaw et état actif par joueur (12 slots, 5 mots
    // par joueur), plus 12 mots de ralentissement.
    [NetworkBehaviourWeaved(Words)]
    public sealed class RevenantState : NetworkBehaviour
    {
        public const int MaxPlayers = 12;
        public const int Words = 73; // 61 (Until + position/yaw/actif par joueur) + 12 (ralentissement)
        private const int Slow = 61;

        [Networked]
        [NetworkedWeaved(0, 1)]
        public unsafe float Until { get { return NetworkedWeaving.GetFloat(Ptr, 0); } set { NetworkedWeaving.SetFloat(Ptr, 0, value); } }

        /// <summary>
        /// Slot i spans words 1+5i to 5+5i, holding x, y, z, yaw and the active flag. For i=2 that
        /// is words 11 to 15, and the last slot ends at word 60, just before Slow.
        /// </summary>
        private static int SlotStart(int i) { return 1 + i * 5; }

        /// <summary>
        /// An out-of-range index reads as inactive rather than touching memory outside the block.
        /// </summary>
        public unsafe bool Active(int i) { return i >= 0 && i < MaxPlayers && NetworkedWeaving.GetInt(Ptr, SlotStart(i) + 4) != 0; }
        public unsafe UnityEngine.Vector3 Pos(int i) { return new UnityEngine.Vector3(NetworkedWeaving.GetFloat(Ptr, SlotStart(i)), NetworkedWeaving.GetFloat(Ptr, SlotStart(i) + 1), NetworkedWeaving.GetFloat(Ptr, SlotStart(i) + 2)); }
        public unsafe float Yaw(int i) { return NetworkedWeaving.GetFloat(Ptr, SlotStart(i) + 3); }

        public unsafe void Set(int i, UnityEngine.Vector3 pos, float yaw)
        {
            if (i < 0 || i >= MaxPlayers) return;
            NetworkedWeaving.SetFloat(Ptr, SlotStart(i), pos.x); NetworkedWeaving.SetFloat(Ptr, SlotStart(i) + 1, pos.y); NetworkedWeaving.SetFloat(Ptr, SlotStart(i) + 2, pos.z); NetworkedWeaving.SetFloat(Ptr, SlotStart(i) + 3, yaw);
        }

        public unsafe void SetActive(int i, bool on) { if (i >= 0 && i < MaxPlayers) NetworkedWeaving.SetInt(Ptr, SlotStart(i) + 4, on ? 1 : 0); }

        public unsafe float SlowUntil(int i) { return i < 0 || i >= MaxPlayers ? 0f : NetworkedWeaving.GetFloat(Ptr, Slow + i); }
        public unsafe void SetSlowUntil(int i, float until) { if (i >= 0 && i < MaxPlayers) NetworkedWeaving.SetFloat(Ptr, Slow + i, until); }
    }
}
