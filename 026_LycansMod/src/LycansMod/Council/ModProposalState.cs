/*
 * Holds the five Council proposal slots as raw words in a Fusion weaved buffer, so every field is
 * replicated to all peers. Each slot owns eight consecutive words, addressed as slot *
 * WordsPerSlot + offset through the GetWord/SetWord helpers. Fixed offsets hold the hashes, the
 * values, the author, the status and the two vote masks. The server fills a slot with
 * TryOccupyFreeSlot, records votes with ApplyVote and changes status with SetStatus or Clear,
 * while the Plugin reads slots on every peer.
 */
using Fusion;                                   // NetworkBehaviour
using LycansMods.Shared;                        // NetworkedWeaving

namespace LycansMod.Council
{
    /// <summary>
    /// État réseau des 5 créneaux de proposition.
    ///
    /// Disposition (8 mots par créneau, 40 mots au total -> w(0..39)) :
    ///   Base = créneau * 8 ; w(Base+0) modHash ; w(Base+1) fieldHash ; w(Base+2) oldRaw (float) ;
    ///   w(Base+3) newRaw (float) ; w(Base+4) authorPlayerId ; w(Base+5) status ;
    ///   w(Base+6) maskFOR (bit i = PlayerRef i a voté pour) ; w(Base+7) maskAGAINST (bit i = PlayerRef i a voté contre).
    /// </summary>
    [NetworkBehaviourWeaved(SlotCount * WordsPerSlot)]
    public sealed class ModProposalState : NetworkBehaviour
    {
        /// <summary>
        /// Together these two constants size the weaved block through the attribute above, so
        /// changing either one changes the replicated layout.
        /// </summary>
        public const int SlotCount = 5;
        public const int WordsPerSlot = 8;

        public static ModProposalState Instance { get; private set; }

        public override void Spawned()
        {
            Instance = this;
            Log.Info("[ModProposalState] Spawned (" + SlotCount + " créneaux).");
        }

        /// <summary>
        /// Callers must pass slot 0..4 and offset 0..7; only ApplyVote range-checks its slot. For
        /// example, slot 2 with offset 5 (status) reads word 2 * 8 + 5 = 21.
        /// </summary>
        private unsafe int GetWord(int slot, int offset) => NetworkedWeaving.GetInt(Ptr, slot * WordsPerSlot + offset);
        private unsafe void SetWord(int slot, int offset, int value) => NetworkedWeaving.SetInt(Ptr, slot * WordsPerSlot + offset, value);
        /// <summary>
        /// Offsets 2 and 3 go through NetworkedWeaving's float accessors, using the same word
        /// indexing as the int helpers.
        /// </summary>
        private unsafe float GetWordF(int slot, int offset) => NetworkedWeaving.GetFloat(Ptr, slot * WordsPerSlot + offset);
        private unsafe void SetWordF(int slot, int offset, float value) => NetworkedWeaving.SetFloat(Ptr, slot * WordsPerSlot + offset, value);

        public int GetModHash(int slot) => GetWord(slot, 0);
        public int GetFieldHash(int slot) => GetWord(slot, 1);
        public float GetOldValueRaw(int slot) => GetWordF(slot, 2);
        public float GetNewValueRaw(int slot) => GetWordF(slot, 3);
        public int GetAuthorPlayerId(int slot) => GetWord(slot, 4);
        /// <summary>
        /// The stored int is cast straight to ProposalStatus, so the word's value must follow the
        /// enum's numbering.
        /// </summary>
        public ProposalStatus GetStatus(int slot) => (ProposalStatus)GetWord(slot, 5);
        /// <summary>
        /// These return raw bitmasks, not counts; Plugin.CountBits turns them into vote totals.
        /// </summary>
        public int GetVotesFor(int slot) => GetWord(slot, 6);
        public int GetVotesAgainst(int slot) => GetWord(slot, 7);

        public void SetStatus(int slot, ProposalStatus status) => SetWord(slot, 5, (int)status);

        /// <summary>
        /// À appeler UNIQUEMENT côté hôte (le serveur Fusion). Occupe le premier créneau libre
        /// (status == Empty) -> PendingHost. Retourne l'index 0..4, ou -1 si les 5 sont pris.
        /// </summary>
        public int TryOccupyFreeSlot(int modHash, int fieldHash, float oldRaw, float newRaw, int authorPlayerId)
        {
            // Slots are scanned in index order, so the lowest Empty slot wins. For example, with
            // slots 0 and 1 occupied, a new proposal lands in slot 2.
            for (int slot = 0; slot < SlotCount; slot++)
            {
                if (GetStatus(slot) == ProposalStatus.Empty)
                {
                    SetWord(slot, 0, modHash);
                    SetWord(slot, 1, fieldHash);
                    SetWordF(slot, 2, oldRaw);
                    SetWordF(slot, 3, newRaw);
                    SetWord(slot, 4, authorPlayerId);
                    // The masks are zeroed here because Clear only resets the status and leaves
                    // the previous proposal's votes in place.
                    SetWord(slot, 6, 0);
                    SetWord(slot, 7, 0);
                    // Status is written last, after every data word, so the slot leaves Empty only
                    // once its contents are set.
                    SetStatus(slot, ProposalStatus.PendingHost);
                    return slot;
                }
            }
            return -1;
        }

        /// <summary>
        /// À appeler UNIQUEMENT côté hôte (serveur Fusion). Consigne le vote d'un joueur dans le
        /// bitmask du créneau : bit playerId (0..31) mis à 1 dans maskFOR si voteFor, dans
        /// maskAGAINST sinon -- l'un ou l'autre, jamais les deux ; le parti opposé est effacé du
        /// même bit, donc voter à nouveau sur le même créneau remplace le vote précédent.
        /// Hors plage [0, 32) --> no-op.
        /// </summary>
        public void ApplyVote(int slot, int playerId, bool voteFor)
        {
            if (slot < 0 || slot >= SlotCount || playerId < 0 || playerId >= 32) return;
            // Example: playerId 3 gives bit 8. A vote for ORs 8 into word 6 and clears it from
            // word 7; a later vote against moves the same bit to word 7.
            int bit = 1 << playerId;
            if (voteFor)
            {
                SetWord(slot, 6, GetWord(slot, 6) | bit);
                SetWord(slot, 7, GetWord(slot, 7) & ~bit);
            }
            else
            {
                SetWord(slot, 7, GetWord(slot, 7) | bit);
                SetWord(slot, 6, GetWord(slot, 6) & ~bit);
            }
        }

        /// <summary>Libère le créneau.</summary>
        public void Clear(int slot) => SetStatus(slot, ProposalStatus.Empty);
    }
}
