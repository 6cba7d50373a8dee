using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.DemonCarMod
{
    /// <summary>
    /// Everything the demon car is made of, replicated from the state authority (the host), word by
    /// word — see LycansMods.Shared.NetworkedWeaving.</summary>
    [NetworkBehaviourWeaved(Words)]
    public sealed class CarState : NetworkBehaviour
    {
        /// <summary>
        /// Sizes the per-player blocks. Down takes words 14 to 25 and Stun takes words 26 to 37, so
        /// changing this moves every later word and Words.
        /// </summary>
        public const int MaxPlayers = 12;
        /// <summary>
        /// The count of weaved words: 14 scalar words, 2 × 12 per-player words, then 4 more.
        /// </summary>
        public const int Words = 42;

        // Phase — state machine.
        public const int None    = 0; // no demon car yet
        /// <summary>
        /// These numbers are replicated to every player, so existing values must not be renumbered.
        /// </summary>
        public const int Asleep  = 1;
        public const int Hunting = 2;
        public const int Stalled = 3;
        public const int Waking  = 4;

        /// <summary>First of MaxPlayers words holding each player's knockdown end.</summary>
        private const int Down = 14;
        /// <summary>First of MaxPlayers words holding each player's stun end.</summary>
        private const int Stun = 26;
        /// <summary>The cinematic's start instant.</summary>
        private const int Cine = 38;

        [Networked]
        [NetworkedWeaved(0, 1)]
        public unsafe int    Phase      { get => NetworkedWeaving.GetInt(Ptr, 0); set => NetworkedWeaving.SetInt(Ptr, 0, value); }
        /// <summary>
        /// Takes words 1 to 3, one float per axis, which is why Yaw starts at word 4.
        /// </summary>
        public unsafe Vector3 Pos        { get => new Vector3(NetworkedWeaving.GetFloat(Ptr, 1), NetworkedWeaving.GetFloat(Ptr, 2), NetworkedWeaving.GetFloat(Ptr, 3)); set { NetworkedWeaving.SetFloat(Ptr, 1, value.x); NetworkedWeaving.SetFloat(Ptr, 2, value.y); NetworkedWeaving.SetFloat(Ptr, 3, value.z); } }
        [Networked]
        [NetworkedWeaved(4, 1)]
        public unsafe float  Yaw        { get => NetworkedWeaving.GetFloat(Ptr, 4);  set => NetworkedWeaving.SetFloat(Ptr, 4, value); }
        [Networked]
        [NetworkedWeaved(5, 1)]
        public unsafe float  Speed      { get => NetworkedWeaving.GetFloat(Ptr, 5);  set => NetworkedWeaving.SetFloat(Ptr, 5, value); }
        /// <summary>The target's player number, or -1.</summary>
        [Networked]
        [NetworkedWeaved(6, 1)]
        public unsafe int    Target     { get => NetworkedWeaving.GetInt(Ptr, 6) - 1; set => NetworkedWeaving.SetInt(Ptr, 6, value + 1); }
        /// <summary>The driver's player number, or -1.</summary>
        [Networked]
        [NetworkedWeaved(7, 1)]
        public unsafe int    Driver     { get => NetworkedWeaving.GetInt(Ptr, 7) - 1; set => NetworkedWeaving.SetInt(Ptr, 7, value + 1); }
        /// <summary>
        /// Every timer is an instant to compare against, not a duration.
        /// </summary>
        [Networked]
        [NetworkedWeaved(8, 1)]
        public unsafe float  StallUntil { get => NetworkedWeaving.GetFloat(Ptr, 8);  set => NetworkedWeaving.SetFloat(Ptr, 8, value); }
        [Networked]
        [NetworkedWeaved(9, 1)]
        public unsafe float  BlindUntil { get => NetworkedWeaving.GetFloat(Ptr, 9);  set => NetworkedWeaving.SetFloat(Ptr, 9, value); }
        [Networked]
        [NetworkedWeaved(10, 1)]
        public unsafe float  HonkAt     { get => NetworkedWeaving.GetFloat(Ptr, 10); set => NetworkedWeaving.SetFloat(Ptr, 10, value); }
        [Networked]
        [NetworkedWeaved(11, 1)]
        public unsafe float  HuntUntil  { get => NetworkedWeaving.GetFloat(Ptr, 11); set => NetworkedWeaving.SetFloat(Ptr, 11, value); }
        /// <summary>
        /// MaxPlayers equals 12 here, so this reads and writes word 12, the same word the attribute
        /// declares.
        /// </summary>
        [Networked]
        [NetworkedWeaved(12, 1)]
        public unsafe int    Hits       { get => NetworkedWeaving.GetInt(Ptr, MaxPlayers); set => NetworkedWeaving.SetInt(Ptr, MaxPlayers, value); }
        /// <summary>Whether the car is mid-charge.</summary>
        [Networked]
        [NetworkedWeaved(13, 1)]
        public unsafe bool   Charging   { get => NetworkedWeaving.GetInt(Ptr, 13) != 0; set => NetworkedWeaving.SetInt(Ptr, 13, value ? 1 : 0); }
        /// <summary>
        /// Cine is 38, the first word after the Stun block.
        /// </summary>
        [Networked]
        [NetworkedWeaved(38, 1)]
        public unsafe float CineStart   { get => NetworkedWeaving.GetFloat(Ptr, Cine); set => NetworkedWeaving.SetFloat(Ptr, Cine, value); }
        [Networked]
        [NetworkedWeaved(39, 1)]
        public unsafe float EatUntil    { get => NetworkedWeaving.GetFloat(Ptr, 39); set => NetworkedWeaving.SetFloat(Ptr, 39, value); }
        /// <summary>
        /// Stored plus one, like Target and Driver, so a zeroed word reads back as -1, meaning no
        /// victim.
        /// </summary>
        [Networked]
        [NetworkedWeaved(40, 1)]
        public unsafe int   EatVictim   { get => NetworkedWeaving.GetInt(Ptr, 40) - 1; set => NetworkedWeaving.SetInt(Ptr, 40, value + 1); }
        [Networked]
        [NetworkedWeaved(41, 1)]
        public unsafe float Drift       { get => NetworkedWeaving.GetFloat(Ptr, 41); set => NetworkedWeaving.SetFloat(Ptr, 41, value); }

        /// <summary>A player's knockdown end ; 0 = not set or out of range.</summary>
        public unsafe float DownUntil(int i) => (uint)i >= MaxPlayers ? 0f : NetworkedWeaving.GetFloat(Ptr, Down + i);
        /// <summary>
        /// The uint cast also rejects negative indices, since -1 becomes a huge value. Writes out
        /// of range are silently ignored.
        /// </summary>
        public unsafe void SetDownUntil(int i, float v) { if ((uint)i < MaxPlayers) NetworkedWeaving.SetFloat(Ptr, Down + i, v); }

        /// <summary>A player's stun end ; 0 = not set or out of range.</summary>
        public unsafe float StunUntil(int i) => (uint)i >= MaxPlayers ? 0f : NetworkedWeaving.GetFloat(Ptr, Stun + i);
        /// <summary>
        /// Indices 0 to 11 map to words 26 to 37. Player 11 lands on word 37, just below CineStart.
        /// </summary>
        public unsafe void SetStunUntil(int i, float v) { if ((uint)i < MaxPlayers) NetworkedWeaving.SetFloat(Ptr, Stun + i, v); }

    }
}
