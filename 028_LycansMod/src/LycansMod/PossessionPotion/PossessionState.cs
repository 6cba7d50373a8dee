/*
 * Stores, for up to 12 player indexes, who guides each player and that guide's last input, in 36
 * networked words at three per player. Word 3i holds the guide index plus one, so a zero word
 * reads as -1, meaning no guide. Words 3i+1 and 3i+2 hold the input's x and y as floats. Getters
 * return -1 or zero for out-of-range indexes, and setters ignore such indexes. Victim works in
 * reverse, mapping a guide back to a player it guides.
 */
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.PossessionPotion
{
    /// <summary>
    /// Possessions en cours, partagées par le carrier. Par joueur possédé
    /// (indice) : l'indice du joueur qui le guide (-1 : personne) et l'input
    /// que ce dernier envoie. Trois mots par joueur : le guide plus un, puis
    /// les deux composantes de l'input.
    /// </summary>
    [NetworkBehaviourWeaved(MaxPlayers * 3)]
    public sealed class PossessionState : NetworkBehaviour
    {
        public const int MaxPlayers = 12;

        public int Controller(int player)
        {
            if (player < 0 || player >= MaxPlayers)
            {
                return -1;
            }
            unsafe
            {
                // For example, player 2 reads word 6; a stored 5 means guide 4.
                return NetworkedWeaving.GetInt(Ptr, player * 3) - 1;
            }
        }

        public Vector2 Input(int player)
        {
            if (player < 0 || player >= MaxPlayers)
            {
                return Vector2.zero;
            }
            unsafe
            {
                int index = player * 3;
                return new Vector2(
                    NetworkedWeaving.GetFloat(Ptr, index + 1),
                    NetworkedWeaving.GetFloat(Ptr, index + 2));
            }
        }

        public void SetController(int player, int controller)
        {
            if (player < 0 || player >= MaxPlayers)
            {
                return;
            }
            unsafe
            {
                // The +1 offset is what lets a cleared slot store -1 as zero.
                NetworkedWeaving.SetInt(Ptr, player * 3, controller + 1);
            }
        }

        public void SetInput(int player, Vector2 input)
        {
            if (player < 0 || player >= MaxPlayers)
            {
                return;
            }
            unsafe
            {
                int index = player * 3;
                NetworkedWeaving.SetFloat(Ptr, index + 1, input.x);
                NetworkedWeaving.SetFloat(Ptr, index + 2, input.y);
            }
        }

        /// <summary>
        /// A linear scan that returns the lowest matching slot. Passing -1 returns the first slot
        /// with no guide, because Controller returns -1 there.
        /// </summary>
        public int Victim(int controller)
        {
            for (int player = 0; player < MaxPlayers; player++)
            {
                if (Controller(player) == controller)
                {
                    return player;
                }
            }
            return -1;
        }
    }
}
