using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.AchievementsMod
{
    /// <summary>
    /// Profil succès publié par joueur, porté par le transporteur commun (ModNetworkHub) :
    /// 12 joueurs × 192 mots — niveaux de succès sur 3 bits (10 par mot), compteurs en mot 32 bits.
    /// Le mot 0 porte l'empreinte de la mise en page : pour les comparer, les joueurs doivent
    /// avoir le même jeu de succès chargé.
    /// </summary>
    [NetworkBehaviourWeaved(ProfileState.MaxPlayers * ProfileState.Per)]
    public sealed class ProfileState : NetworkBehaviour
    {
        /// <summary>
        /// Total weave is 12 × 192 = 2304 ints; a player's word w is at player * 192 + w.
        /// </summary>
        public const int MaxPlayers = 12, Per = 192;

        /// <summary>
        /// Out-of-range reads return 0, which the sharing code treats as "no profile published".
        /// </summary>
        public unsafe int Get(int player, int word)
            => player < 0 || player >= MaxPlayers || word < 0 || word >= Per
                ? 0 : NetworkedWeaving.GetInt(Ptr, player * Per + word);

        public unsafe void Set(int player, int word, int value)
        {
            // Out-of-range writes are ignored.
            if (player >= 0 && player < MaxPlayers && word >= 0 && word < Per)
                NetworkedWeaving.SetInt(Ptr, player * Per + word, value);
        }
    }
}
