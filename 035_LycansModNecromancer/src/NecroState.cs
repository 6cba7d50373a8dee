/*
 * Holds the shared state of one necromancer round in a fixed block of 30 Fusion words: the
 * necromancer and beast player indices, the round phase, a circle position, beast health, knife
 * state and several float values. Each property reads or writes a fixed word offset through
 * NetworkedWeaving, and each Vector3 takes three consecutive words. Per-player slow values occupy
 * words 16 to 27, so the two fields after them are placed relative to MaxPlayers. The helper
 * checks combine Phase with the stored player indices.
 */
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Necromancer
{
    /// <summary>
    /// Words must cover the highest offset used, MaxPlayers + 17 = 29, so 30 words fit exactly;
    /// raising MaxPlayers without raising Words would push the last two fields past the block.
    /// </summary>
    [NetworkBehaviourWeaved(NecroState.Words)]
    public sealed class NecroState : NetworkBehaviour
    {
        public const int MaxPlayers = 12;
        public const int Words = 30;
        /// <summary>
        /// Phase values: Bonded and IsBeast accept only Invoked and Cinematic, while IsNecro
        /// accepts every phase except None.
        /// </summary>
        public const int None = 0;
        public const int Pending = 1;
        public const int Invoked = 2;
        public const int Failed = 3;
        public const int Ended = 4;
        public const int Cinematic = 5;
        public const float CinematicSeconds = 21f;
        /// <summary>
        /// Values stored in the Knife word.
        /// </summary>
        public const int KnifeHeld = 0;
        public const int KnifeFlying = 1;
        public const int KnifePlanted = 2;

        [Networked, NetworkedWeaved(0, 1)]
        public unsafe int Necro {
            get { return NetworkedWeaving.GetInt(Ptr, 0); }
            set { NetworkedWeaving.SetInt(Ptr, 0, value); }
        }

        [Networked, NetworkedWeaved(1, 1)]
        public unsafe int Beast {
            get { return NetworkedWeaving.GetInt(Ptr, 1); }
            set { NetworkedWeaving.SetInt(Ptr, 1, value); }
        }

        [Networked, NetworkedWeaved(2, 1)]
        public unsafe int Phase {
            get { return NetworkedWeaving.GetInt(Ptr, 2); }
            set { NetworkedWeaving.SetInt(Ptr, 2, value); }
        }

        /// <summary>
        /// There is no weaved attribute here; x, y and z are stored in words 3, 4 and 5.
        /// </summary>
        public unsafe Vector3 Circle {
            get { return new Vector3(NetworkedWeaving.GetFloat(Ptr, 3), NetworkedWeaving.GetFloat(Ptr, 4), NetworkedWeaving.GetFloat(Ptr, 5)); }
            set { NetworkedWeaving.SetFloat(Ptr, 3, value.x); NetworkedWeaving.SetFloat(Ptr, 4, value.y); NetworkedWeaving.SetFloat(Ptr, 5, value.z); }
        }

        [Networked, NetworkedWeaved(6, 1)]
        public unsafe int BeastHp {
            get { return NetworkedWeaving.GetInt(Ptr, 6); }
            set { NetworkedWeaving.SetInt(Ptr, 6, value); }
        }

        [Networked, NetworkedWeaved(7, 1)]
        public unsafe float BloodUntil {
            get { return NetworkedWeaving.GetFloat(Ptr, 7); }
            set { NetworkedWeaving.SetFloat(Ptr, 7, value); }
        }

        [Networked, NetworkedWeaved(8, 1)]
        public unsafe int Knife {
            get { return NetworkedWeaving.GetInt(Ptr, 8); }
            set { NetworkedWeaving.SetInt(Ptr, 8, value); }
        }

        public unsafe Vector3 KnifePos {
            get { return new Vector3(NetworkedWeaving.GetFloat(Ptr, 9), NetworkedWeaving.GetFloat(Ptr, 10), NetworkedWeaving.GetFloat(Ptr, 11)); }
            set { NetworkedWeaving.SetFloat(Ptr, 9, value.x); NetworkedWeaving.SetFloat(Ptr, 10, value.y); NetworkedWeaving.SetFloat(Ptr, 11, value.z); }
        }

        public unsafe Vector3 KnifeDir {
            get { return new Vector3(NetworkedWeaving.GetFloat(Ptr, 12), NetworkedWeaving.GetFloat(Ptr, 13), NetworkedWeaving.GetFloat(Ptr, 14)); }
            set { NetworkedWeaving.SetFloat(Ptr, 12, value.x); NetworkedWeaving.SetFloat(Ptr, 13, value.y); NetworkedWeaving.SetFloat(Ptr, 14, value.z); }
        }

        [Networked, NetworkedWeaved(15, 1)]
        public unsafe float BeastSlowUntil {
            get { return NetworkedWeaving.GetFloat(Ptr, 15); }
            set { NetworkedWeaving.SetFloat(Ptr, 15, value); }
        }

        public unsafe float SlowUntil(int player)
        {
            // Indices outside 0..11 read as 0 instead of reaching neighbouring words; for example,
            // player 3 reads word 19.
            if (player < 0 || player >= MaxPlayers) return 0f;
            return NetworkedWeaving.GetFloat(Ptr, 16 + player);
        }

        public unsafe void SetSlowUntil(int player, float until)
        {
            // Out-of-range indices are ignored, so words 28 and 29 cannot be overwritten through
            // this method.
            if (player < 0 || player >= MaxPlayers) return;
            NetworkedWeaving.SetFloat(Ptr, 16 + player, until);
        }

        /// <summary>
        /// With MaxPlayers at 12 this is word 28, the first word after the per-player slots.
        /// </summary>
        [Networked, NetworkedWeaved(NecroState.MaxPlayers + 16, 1)]  
        public unsafe float CineStart {
            get { return NetworkedWeaving.GetFloat(Ptr, NecroState.MaxPlayers + 16); }
            set { NetworkedWeaving.SetFloat(Ptr, NecroState.MaxPlayers + 16, value); }
        }

        [Networked, NetworkedWeaved(NecroState.MaxPlayers + 17, 1)]   
        public unsafe float KnifeReturnAt {
            get { return NetworkedWeaving.GetFloat(Ptr, NecroState.MaxPlayers + 17); }
            set { NetworkedWeaving.SetFloat(Ptr, NecroState.MaxPlayers + 17, value); }
        }

        public bool Bonded { get { return Phase == Invoked || Phase == Cinematic; } }

        public bool IsNecro(PlayerController p)
        {
            // Compares the player's Index with the stored Necro word; the Phase None check keeps a
            // default 0 in Necro from matching player 0.
            return p != null && Phase != None && p.Index == Necro;
        }

        public bool IsBeast(PlayerController p)
        {
            // Unlike IsNecro, this returns false during the Pending, Failed and Ended phases.
            return p != null && (Phase == Invoked || Phase == Cinematic) && p.Index == Beast;
        }
    }
}
