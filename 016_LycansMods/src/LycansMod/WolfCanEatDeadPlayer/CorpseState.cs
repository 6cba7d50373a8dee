using BepInEx;
using BepInEx.Configuration;
using Fusion;
using UnityEngine;
using Managers;
using LycansMods.Shared;

namespace LycansMod.WolfCanEatDeadPlayer
{
    /// <summary>
    /// État réseau partagé : nombre de fois où le cadavre de chaque joueur a été dévoré.
    /// </summary>
    [NetworkBehaviourWeaved(MaxPlayers)]
    public sealed class CorpseState : NetworkBehaviour
    {
        /// <summary>Nombre de joueurs suivis par l'état réseau.</summary>
        public const int MaxPlayers = 32;

        public int GetUsed(int playerIndex)
        {
            // Out-of-range reads as int.MaxValue so the remaining count goes negative and eating
            // is refused.
            if (playerIndex < 0 || playerIndex >= MaxPlayers) return int.MaxValue;
            unsafe { return NetworkedWeaving.GetInt(Ptr, playerIndex); }
        }

        public void SetUsed(int playerIndex, int used)
        {
            // Out-of-range writes are ignored.
            if (playerIndex < 0 || playerIndex >= MaxPlayers) return;
            unsafe { NetworkedWeaving.SetInt(Ptr, playerIndex, used); }
        }
    }
}
