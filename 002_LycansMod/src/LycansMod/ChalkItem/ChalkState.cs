using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.ChalkItem
{
    /// <summary>
    /// The posters on the walls, written by the host: 8 slots, each with its version (0 = empty),
    /// its 64 packed words (row by row, as PosterEditor.Pack makes them) and where it hangs.
    /// </summary>
    [NetworkBehaviourWeaved(ChalkState.Words)]
    public sealed class ChalkState : NetworkBehaviour
    {
        public const int Slots = 8;
        public const int Rows = 64;

        /// <summary>Per slot: version, 64 words, then position, normal and up (3 floats each).</summary>
        private const int SlotWords = 1 + Rows + 9;
        /// <summary>
        /// Word 0 counts the posters ever written; a slot's version is that count when it was
        /// written, so the lowest version is the oldest poster.
        /// </summary>
        private const int Words = 1 + Slots * SlotWords;

        private static int Base(int slot) { return 1 + slot * SlotWords; }

        public unsafe int Version(int slot)
        {
            if (slot < 0 || slot >= Slots) return 0;
            return NetworkedWeaving.GetInt(Ptr, Base(slot));
        }

        public unsafe int Word(int slot, int row)
        {
            if (slot < 0 || slot >= Slots || row < 0 || row >= Rows) return 0;
            return NetworkedWeaving.GetInt(Ptr, Base(slot) + 1 + row);
        }

        public Vector3 Position(int slot) { return Vector(slot, 0); }

        public Vector3 Normal(int slot) { return Vector(slot, 1); }

        public Vector3 Up(int slot) { return Vector(slot, 2); }

        private unsafe Vector3 Vector(int slot, int which)
        {
            if (slot < 0 || slot >= Slots) return Vector3.zero;
            int word = Base(slot) + 1 + Rows + which * 3;
            return new Vector3(NetworkedWeaving.GetFloat(Ptr, word), NetworkedWeaving.GetFloat(Ptr, word + 1),
                NetworkedWeaving.GetFloat(Ptr, word + 2));
        }

        /// <summary>
        /// Host: writes the poster into the first empty slot, else over the oldest one, and gives
        /// it a new version so every client rebuilds it. Returns the slot.
        /// </summary>
        public unsafe int Write(int[] words, Vector3 position, Vector3 normal, Vector3 up)
        {
            int slot = 0;
            for (int i = 0; i < Slots; i++)
            {
                if (Version(i) == 0)
                {
                    slot = i;
                    break;
                }
                if (Version(i) < Version(slot))
                {
                    slot = i;
                }
            }
            int b = Base(slot);
            for (int row = 0; row < Rows; row++)
            {
                NetworkedWeaving.SetInt(Ptr, b + 1 + row, words != null && row < words.Length ? words[row] : 0);
            }
            Vector3[] vectors = { position, normal, up };
            for (int which = 0; which < 3; which++)
            {
                int word = b + 1 + Rows + which * 3;
                NetworkedWeaving.SetFloat(Ptr, word, vectors[which].x);
                NetworkedWeaving.SetFloat(Ptr, word + 1, vectors[which].y);
                NetworkedWeaving.SetFloat(Ptr, word + 2, vectors[which].z);
            }
            // The version goes last, so a client never sees the new version with the old words.
            int serial = NetworkedWeaving.GetInt(Ptr, 0) + 1;
            NetworkedWeaving.SetInt(Ptr, 0, serial);
            NetworkedWeaving.SetInt(Ptr, b, serial);
            return slot;
        }
    }
}
