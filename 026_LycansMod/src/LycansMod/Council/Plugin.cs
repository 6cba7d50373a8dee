/*
 * Runs the client and host side of a pregame council where players propose changes to other mods'
 * settings and then vote on them. The networked ModProposalState holds each slot's status, hashes,
 * raw values and vote masks. Awake registers the network types, hooks round start and publishes
 * five delegates into Shared ModProposals. Those delegates send RPCs through ModProposalRouter or
 * change slot status directly on the host. Each frame, Update watches the state, rings a bell when
 * a status changes and applies a newly Accepted value to the matching registered mod once.
 */
using BepInEx;                                  // BaseUnityPlugin
using System;                                   // Exception
using System.Collections.Generic;               // HashSet
using UnityEngine;
using LycansMods.Shared;                        // DevMode, GameStateRules, ModNetworkHub

namespace LycansMod.Council
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.Council";
        public const string PLUGIN_NAME = "LycansMod.Council";
        public const string PLUGIN_VERSION = "1.0.0";
    }

    /// <summary>
    /// Point d'entrée BepInEx du mod Council. Dépend de Shared + BepInEx + Fusion.
    /// </summary>
    [BepInPlugin("lycans.council", "Lycans Council", "1.0.6")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.council";
        public const string Name = "Lycans Council";
        public const string Version = "1.0.6";
        public const string Status = "stable";

        // Priorité du hook de début de round côté serveur.
        private const int RoundStartPriority = 3;

        /// <summary>
        /// Last seen status of each slot, stored as int and indexed by slot; stays null until the
        /// first PlaySounds call builds it.
        /// </summary>
        private int[] _lastStatus;
        /// <summary>
        /// The ModProposalState instance that _lastStatus was built from; a different instance
        /// makes PlaySounds resynchronise.
        /// </summary>
        private ModProposalState _observed;

        /// <summary>
        /// Slots whose current Accepted phase has already been applied on this machine; a slot
        /// leaves the set as soon as its status is anything other than Accepted.
        /// </summary>
        private readonly HashSet<int> _appliedSlots = new HashSet<int>();

        private void Awake()
        {
            // Hands this plugin's BepInEx logger to the Shared Log before any other step runs.
            LycansMods.Shared.Log.Use(Logger);
            // If the guard refuses, Awake returns before registering any network type or hook, so
            // the council stays inert.
            if (!DevMode.Guard(this, Name, Status)) return;
            ModNetworkHub.Register<ModProposalState>();
            ModNetworkHub.Register<ModProposalRouter>();
            // Début de round : les propositions et votes en cours sont clos sans être appliqués.
            GameStateRules.OnRoundStartServer(RoundStartPriority, Name, CloseAllWithoutApplying);
            // Publication des actions du Conseil (voir ModProposals dans Shared).
            LycansMods.Shared.ModProposals.PublishImplementation(
                (mod, field, oldRaw, newRaw) => Submit(mod, field, oldRaw, newRaw),
                (slot, voteFor) => Vote(slot, voteFor),
                (slot, approve) => HostDecide(slot, approve),
                slot => HostCloseVote(slot),
                () => List());
            Logger.LogInfo("Lycans Council 1.0.6 chargé.");
        }

        // Observation de l'état réseau à chaque frame : sons sur changement de statut, puis
        // application locale de chaque créneau qui passe à Accepted (une seule fois par passage).
        private void Update()
        {
            ModProposalState state = ModProposalState.Instance;
            // Skips frames with no spawned or no valid network object, so no networked status is
            // read before spawn or after despawn.
            if (state == null || state.Object == null || !state.Object.IsValid) return;
            PlaySounds(state);
            for (int slot = 0; slot < ModProposalState.SlotCount; slot++)
            {
                if (state.GetStatus(slot) == ProposalStatus.Accepted)
                {
                    // HashSet.Add is true only the first time, so a slot that stays Accepted is
                    // applied once; a later Accepted phase on the same slot is applied again
                    // because the else branch removed it.
                    if (_appliedSlots.Add(slot)) ApplyAccepted(slot, state);
                }
                else _appliedSlots.Remove(slot);
            }
        }

        // Cloche sur changement de statut : pour l'hôte quand une proposition attend sa décision,
        // pour tout le monde quand un vote s'ouvre.
        private void PlaySounds(ModProposalState state)
        {
            // The first call, or a respawned state object, only records the current statuses, so
            // slots that were already open do not ring.
            if (!ReferenceEquals(state, _observed) || _lastStatus == null)
            {   // Nouvel état réseau --> on se resynchronise sans jouer de son.
                _observed = state;
                _lastStatus = new int[ModProposalState.SlotCount];
                for (int i = 0; i < _lastStatus.Length; i++) _lastStatus[i] = (int)state.GetStatus(i);
                return;
            }
            for (int slot = 0; slot < ModProposalState.SlotCount; slot++)
            {
                int status = (int)state.GetStatus(slot);
                if (status == _lastStatus[slot]) continue;
                _lastStatus[slot] = status;
                // The PendingHost bell rings only for the host, while the Voting bell rings for
                // every player, host included.
                if (status == (int)ProposalStatus.PendingHost && IsHost()) AudioManager.Play("BELL", AudioManager.MixerTarget.SFX, 0.35f, 1.6f);
                else if (status == (int)ProposalStatus.Voting) AudioManager.Play("BELL", AudioManager.MixerTarget.SFX, 0.8f, 1.15f);
            }
        }

        // Début de round : libère les créneaux PendingHost, Voting et Rejected sans rien appliquer.
        // Les Accepted, déjà appliqués, restent jusque-là pour que chaque client les voie passer.
        private static void CloseAllWithoutApplying()
        {
            ModProposalState state = ModProposalState.Instance;
            if (state == null) return;
            int closed = 0;
            for (int slot = 0; slot < ModProposalState.SlotCount; slot++)
            {
                ProposalStatus st = state.GetStatus(slot);
                // Accepted slots are freed here but not counted in closed, so the log reports only
                // proposals that ended without being applied.
                if (st == ProposalStatus.Accepted) state.Clear(slot);
                if (st == ProposalStatus.PendingHost || st == ProposalStatus.Voting || st == ProposalStatus.Rejected)
                {
                    state.Clear(slot);
                    closed++;
                }
            }
            if (closed > 0) LycansMods.Shared.Log.Info("[Council] Partie lancée : " + closed + " proposition(s) / vote(s) en cours clos sans être appliqués.");
        }

        // --- Actions appelées via les délégués publiés ---

        /// <summary>
        /// Garde-fou : les décisions de l'hôte ne sont prises qu'avant la partie.
        /// </summary>
        private static bool InPregame() =>
            GameManager.State != null && GameManager.State.Current == GameState.EGameState.Pregame;

        private static void Submit(int modHash, int fieldHash, float oldRaw, float newRaw)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Runner == null) return;
            // The local player's ref is sent as author, which matches the sender check in the
            // router; on a client the RPC goes to the server, which stores it.
            ModProposalRouter.Rpc_SubmitProposal(gm.Runner, modHash, fieldHash, oldRaw, newRaw, PlayerController.Local.Ref);
        }

        private static void Vote(int slotIndex, bool voteFor)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Runner == null) return;
            ModProposalRouter.Rpc_CastVote(gm.Runner, slotIndex, PlayerController.Local.Ref, voteFor);
        }

        private static void HostDecide(int slotIndex, bool approve)
        {
            // Does not check the slot's current status: any slot becomes Voting when approve is
            // true and Rejected otherwise.
            if (!IsHost() || ModProposalState.Instance == null || !InPregame()) return;
            ModProposalState.Instance.SetStatus(slotIndex, approve ? ProposalStatus.Voting : ProposalStatus.Rejected);
        }

        private static void HostCloseVote(int slotIndex)
        {
            if (!IsHost() || ModProposalState.Instance == null || !InPregame()) return;
            ModProposalState state = ModProposalState.Instance;
            // Only an open vote can be closed; any other status leaves the slot unchanged.
            if (state.GetStatus(slotIndex) != ProposalStatus.Voting) return;
            int votesFor = CountBits(state.GetVotesFor(slotIndex));
            int votesAgainst = CountBits(state.GetVotesAgainst(slotIndex));
            // A strict majority is needed: 3 for and 1 against gives Accepted, while 2 for and 2
            // against, or 0 and 0, gives Rejected.
            bool accepted = votesFor > votesAgainst;
            state.SetStatus(slotIndex, accepted ? ProposalStatus.Accepted : ProposalStatus.Rejected);
            LycansMods.Shared.Log.Info("[Council] Vote clos, créneau " + slotIndex + " : " + (accepted ? "accepté" : "rejeté") + " (" + votesFor + " pour / " + votesAgainst + " contre).");
        }

        /// <summary>
        /// Returns false when there is no GameManager or runner, so the host actions do nothing
        /// before a session exists.
        /// </summary>
        private static bool IsHost() => GameManager.Instance?.Runner?.IsServer ?? false;

        /// <summary>Applique une valeur acceptée (bits bruts reçus du réseau) sur le MOD dont le hash correspond.</summary>
        private static void ApplyAccepted(int slot, ModProposalState state)
        {
            // Every registered section whose name hashes to modHash is handled, not just the first
            // match.
            int modHash = state.GetModHash(slot);
            int fieldHash = state.GetFieldHash(slot);
            foreach (ModConfigSection section in ModConfigRegistry.Sections)
            {
                if (LycansMods.Shared.ModProposals.Hash(section.ModName) != modHash) continue;
                // The "Activé" pseudo-field toggles the mod: any raw value other than 0 enables it
                // and exactly 0 disables it.
                if (fieldHash == LycansMods.Shared.ModProposals.Hash("Activé"))
                {   // pseudo-champ "Activé" : active ou désactive le MOD lui-même.
                    section.SetEnabled?.Invoke(state.GetNewValueRaw(slot) != 0f);
                    LycansMods.Shared.Log.Info("[Council] Proposition acceptée appliquée : " + section.ModName + " / activé");
                }
                foreach (ModConfigField field in section.Fields)
                {
                    // Every field in the section whose label hashes to fieldHash receives the same
                    // raw value.
                    if (LycansMods.Shared.ModProposals.Hash(field.Label) != fieldHash) continue;
                    field.SetRaw(state.GetNewValueRaw(slot));
                    LycansMods.Shared.Log.Info("[Council] Proposition acceptée appliquée : " + section.ModName + " / " + field.Label);
                }
            }
        }

        /// <summary>Liste des créneaux occupés, noms/libellés résolus par comparaison de hashs sur le registre.</summary>
        private static IReadOnlyList<ProposalSlot> List()
        {
            ModProposalState state = ModProposalState.Instance;
            if (state == null) return Array.Empty<ProposalSlot>();
            var result = new List<ProposalSlot>(ModProposalState.SlotCount);
            for (int slot = 0; slot < ModProposalState.SlotCount; slot++)
            {
                ProposalStatus status = state.GetStatus(slot);
                // Empty slots are skipped, so list positions do not follow slot numbers; each
                // ProposalSlot carries its own slot index.
                if (status == ProposalStatus.Empty) continue;
                int modHash = state.GetModHash(slot);
                int fieldHash = state.GetFieldHash(slot);
                result.Add(new ProposalSlot(
                    slot, status,
                    ResolveModName(modHash), ResolveFieldLabel(modHash, fieldHash),
                    state.GetOldValueRaw(slot), state.GetNewValueRaw(slot), state.GetAuthorPlayerId(slot),
                    CountBits(state.GetVotesFor(slot)), CountBits(state.GetVotesAgainst(slot))));
            }
            return result;
        }

        private static string ResolveModName(int modHash)
        {
            foreach (ModConfigSection section in ModConfigRegistry.Sections)
                if (LycansMods.Shared.ModProposals.Hash(section.ModName) == modHash) return section.ModName;
            // The name could not be resolved, for example when the proposer's mod is not
            // registered on this machine.
            return "(mod inconnu)";
        }

        private static string ResolveFieldLabel(int modHash, int fieldHash)
        {
            // "Activé" resolves before any section is searched, so its label comes back even when
            // the mod hash is unknown.
            if (fieldHash == LycansMods.Shared.ModProposals.Hash("Activé")) return "Activé";
            foreach (ModConfigSection section in ModConfigRegistry.Sections)
            {
                if (LycansMods.Shared.ModProposals.Hash(section.ModName) != modHash) continue;
                foreach (ModConfigField field in section.Fields)
                    if (LycansMods.Shared.ModProposals.Hash(field.Label) == fieldHash) return field.Label;
            }
            return "(réglage inconnu)";
        }

        private static int CountBits(int mask)
        {
            int count = 0;
            // The unsigned shift lets a mask with the sign bit set still reach 0; for example
            // 0b1011 takes four steps and counts 3.
            for (; mask != 0; mask >>>= 1) count += mask & 1;
            return count;
        }
    }
}
