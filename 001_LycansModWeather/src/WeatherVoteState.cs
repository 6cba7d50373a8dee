using Fusion;
using LycansMods.Shared;

namespace LycansMod.Weather
{
    // Les morts votent en direct pour la météo suivante (menu de l'au-delà).
    [NetworkBehaviourWeaved(MaxPlayers)]
    public sealed class WeatherVoteState : NetworkBehaviour
    {
        /// <summary>
        /// One networked int per player index. It holds the chosen weather id + 1, or 0 for no
        /// vote.
        /// </summary>
        public const int MaxPlayers = 32;

        /// <summary>
        /// Indices outside 0 to 31 read as no vote, and writes to them are ignored.
        /// </summary>
        public unsafe int Vote(int index) =>
            index < 0 || index >= MaxPlayers ? 0 : NetworkedWeaving.GetInt(Ptr, index);
        public unsafe void SetVote(int index, int value) { if (index >= 0 && index < MaxPlayers) NetworkedWeaving.SetInt(Ptr, index, value); }
    }
}
