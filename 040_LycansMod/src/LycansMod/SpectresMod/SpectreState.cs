using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.SpectresMod
{
    /// <summary>
    /// Les spectres sont décidés par l'hôte : les autres clients n'ont qu'à afficher la
    /// même chose. On les donne directement, en champs synchronisés, plutôt que de
    /// rejouer le déplacement sur chacun.
    /// </summary>
    [NetworkBehaviourWeaved(Words)]
    public sealed class SpectreState : NetworkBehaviour
    {
        /// <summary>
        /// Slots sized into the weaved block; raising either maximum changes Words and the offsets.
        /// </summary>
        public const int MaxSpectres = 8;
        public const int MaxPlayers = 12;

        // 1 (compte) + MaxSpectres * 5 (x, y, z, yaw, graine) + MaxPlayers (ralenti de chacun)
        public const int Words = 1 + MaxSpectres * 5 + MaxPlayers;
        /// <summary>
        /// Offset of the first slow deadline: word 41 with 8 spectres.
        /// </summary>
        private const int SlowBase = 1 + MaxSpectres * 5;

        [Networked, NetworkedWeaved(0, 1)]
        public unsafe int Count
        {
            get => NetworkedWeaving.GetInt(Ptr, 0);
            set => NetworkedWeaving.SetInt(Ptr, 0, value);
        }

        /// <summary>
        /// Each spectre uses 5 words from word 1: slot 2 covers words 11 to 15.
        /// </summary>
        private static int Base(int i) => 1 + 5 * i;

        public unsafe Vector3 Position(int i) =>
            new Vector3(NetworkedWeaving.GetFloat(Ptr, Base(i)),
                        NetworkedWeaving.GetFloat(Ptr, Base(i) + 1),
                        NetworkedWeaving.GetFloat(Ptr, Base(i) + 2));

        public unsafe float Yaw(int i) => NetworkedWeaving.GetFloat(Ptr, Base(i) + 3);

        /// <summary>Identité de l'emplacement : une graine différente signale un nouveau spectre.</summary>
        public unsafe int Seed(int i) => NetworkedWeaving.GetInt(Ptr, Base(i) + 4);

        public unsafe void Write(int i, Vector3 p, float yaw, int seed)
        {
            NetworkedWeaving.SetFloat(Ptr, Base(i), p.x);
            NetworkedWeaving.SetFloat(Ptr, Base(i) + 1, p.y);
            NetworkedWeaving.SetFloat(Ptr, Base(i) + 2, p.z);
            NetworkedWeaving.SetFloat(Ptr, Base(i) + 3, yaw);
            // The seed is written every frame even when unchanged; readers compare it to detect
            // replacement.
            NetworkedWeaving.SetInt(Ptr, Base(i) + 4, seed);
        }

        public unsafe float SlowUntil(int player) =>
            player >= 0 && player < MaxPlayers ? NetworkedWeaving.GetFloat(Ptr, SlowBase + player) : 0f;

        public unsafe void SetSlowUntil(int player, float until)
        {
            // Writes outside the player range are ignored, so the slow buffer is never exceeded.
            if (player >= 0 && player < MaxPlayers)
                NetworkedWeaving.SetFloat(Ptr, SlowBase + player, until);
        }
    }
}
