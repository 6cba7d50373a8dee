using System;
using System.Collections.Generic;
using System.Text;

namespace LycansMods.Shared
{
    /// <summary>Un créneau occupé du Conseil : une proposition de réglage, son statut et ses votes.</summary>
    public sealed class ProposalSlot
    {
        public ProposalSlot(int index, ProposalStatus status, string modName, string fieldLabel,
            float oldValueRaw, float newValueRaw, int authorPlayerId, int votesFor, int votesAgainst)
        {
            Index = index;
            Status = status;
            ModName = modName;
            FieldLabel = fieldLabel;
            OldValueRaw = oldValueRaw;
            NewValueRaw = newValueRaw;
            AuthorPlayerId = authorPlayerId;
            VotesFor = votesFor;
            VotesAgainst = votesAgainst;
        }

        public int Index { get; }
        public ProposalStatus Status { get; }
        public string ModName { get; }
        public string FieldLabel { get; }
        public float OldValueRaw { get; }
        public float NewValueRaw { get; }
        public int AuthorPlayerId { get; }
        public int VotesFor { get; }
        public int VotesAgainst { get; }
    }

    /// <summary>
    /// Propositions de réglages des joueurs à l'hôte (le Conseil). Le mod Conseil publie ses
    /// actions (<see cref="PublishImplementation"/>) ; sans lui, <see cref="IsAvailable"/> est faux
    /// et les appels ne font rien. <see cref="Hash"/> est aussi le hachage de nom commun à tout le
    /// framework (actions réseau, réglages répliqués) : le même sur chaque machine.
    /// </summary>
    public static class ModProposals
    {
        // [submit, vote, hostDecide, hostCloseVote, list]
        private const string ImplementationKey = "lycans.mods.proposals.implementation";

        /// <summary>
        /// FNV-1a 32 bits sur l'UTF-8 du texte : stable d'une machine et d'une exécution à l'autre,
        /// contrairement à string.GetHashCode.
        /// </summary>
        public static int Hash(string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (byte b in Encoding.UTF8.GetBytes(text ?? ""))
                {
                    hash ^= b;
                    hash *= 16777619;
                }
                return (int)hash;
            }
        }

        public static bool IsAvailable
        {
            get { return Implementation() != null; }
        }

        public static void PublishImplementation(
            Action<int, int, float, float> submit,
            Action<int, bool> vote,
            Action<int, bool> hostDecide,
            Action<int> hostCloseVote,
            Func<IReadOnlyList<ProposalSlot>> list)
        {
            AppDomain.CurrentDomain.SetData(ImplementationKey, new object[] { submit, vote, hostDecide, hostCloseVote, list });
        }

        /// <summary>Propose à l'hôte la valeur brute <paramref name="newRaw"/> pour un réglage d'un mod.</summary>
        public static void Submit(string modName, string fieldLabel, float oldRaw, float newRaw)
        {
            object[] implementation = Implementation();
            if (implementation != null) ((Action<int, int, float, float>)implementation[0])(Hash(modName), Hash(fieldLabel), oldRaw, newRaw);
        }

        public static void Vote(int slot, bool voteFor)
        {
            object[] implementation = Implementation();
            if (implementation != null) ((Action<int, bool>)implementation[1])(slot, voteFor);
        }

        /// <summary>Hôte : ouvre le vote (approve) ou rejette la proposition.</summary>
        public static void HostDecide(int slot, bool approve)
        {
            object[] implementation = Implementation();
            if (implementation != null) ((Action<int, bool>)implementation[2])(slot, approve);
        }

        public static void HostCloseVote(int slot)
        {
            object[] implementation = Implementation();
            if (implementation != null) ((Action<int>)implementation[3])(slot);
        }

        /// <summary>Les créneaux occupés (vide sans le mod Conseil).</summary>
        public static IReadOnlyList<ProposalSlot> List()
        {
            object[] implementation = Implementation();
            return implementation != null ? ((Func<IReadOnlyList<ProposalSlot>>)implementation[4])() : Array.Empty<ProposalSlot>();
        }

        private static object[] Implementation()
        {
            return AppDomain.CurrentDomain.GetData(ImplementationKey) as object[];
        }
    }
}
