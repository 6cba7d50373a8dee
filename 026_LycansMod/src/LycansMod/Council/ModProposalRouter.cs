using Fusion;                                   // [Rpc] attribute
using LycansMods.Shared;                        // Log, ProposalStatus

namespace LycansMod.Council
{
    /// <summary>
    /// NetworkBehaviour portant les RPC du Conseil (proposition, vote). Enregistré auprès du
    /// ModNetworkHub par le Plugin. Le stockage du vote est ModProposalState, pas le routeur.
    ///
    /// Rpc_SubmitProposal prend les HASHS du mod et du champ (voir ModProposals.Hash), pas leurs libellés.
    /// </summary>
    public sealed class ModProposalRouter : NetworkBehaviour
    {
        public static ModProposalRouter Instance { get; private set; }

        public override void Spawned()
        {
            Instance = this;
            LycansMods.Shared.Log.Info("[ModProposalRouter] Spawned.");
        }

        /// <summary>Envoyé par le client qui propose. Le serveur (autorité) range dans un créneau libre.</summary>
        [Rpc]
        public static void Rpc_SubmitProposal(NetworkRunner runner, int modHash, int fieldHash, float oldValueRaw, float newValueRaw, PlayerRef authorRef, RpcInfo info = default)
        {
            // Côté client, l'appel est transmis au serveur ; seul le serveur exécute la suite.
            if (!runner.IsServer) return;
            // Un client ne propose qu'en son nom : l'auteur annoncé doit être l'expéditeur (aucun quand c'est l'hôte).
            if (info.Source.IsRealPlayer && info.Source != authorRef)
            { LycansMods.Shared.Log.Info("[ModProposalRouter] Proposition ignorée : l'auteur n'est pas l'expéditeur."); return; }

            // Garde-fou : une proposition n'est acceptée qu'avant la partie.
            try
            {
                if (ModProposalState.Instance == null) { LycansMods.Shared.Log.Error("[ModProposalRouter] Rpc_SubmitProposal : ModProposalState.Instance == null (pas encore spawn ?)."); return; }
                if (GameManager.State == null || GameManager.State.Current != GameState.EGameState.Pregame)
                { LycansMods.Shared.Log.Info("[ModProposalRouter] Proposition ignorée : la partie est lancée (avant la partie seulement)."); return; }
                int slot = ModProposalState.Instance.TryOccupyFreeSlot(modHash, fieldHash, oldValueRaw, newValueRaw, authorRef.PlayerId);
                LycansMods.Shared.Log.Info(slot >= 0
                    ? "[ModProposalRouter] Proposition reçue, créneau " + slot + " (auteur=" + authorRef.PlayerId + ")."
                    : "[ModProposalRouter] Proposition ignorée : plus de créneau libre.");
            }
            catch (System.Exception e) { LycansMods.Shared.Log.Error("[ModProposalRouter] Rpc_SubmitProposal a échoué : " + e); }
        }

        /// <summary>Envoyé par chaque client (y compris l'hôte). Le serveur consigne le vote du joueur dans le créneau.</summary>
        [Rpc]
        public static void Rpc_CastVote(NetworkRunner runner, int slotIndex, PlayerRef voterRef, bool voteFor, RpcInfo info = default)
        {
            // Côté client, l'appel est transmis au serveur ; seul le serveur exécute la suite.
            if (!runner.IsServer) return;
            // Un client ne vote que pour lui-même : le votant annoncé doit être l'expéditeur (aucun quand c'est l'hôte).
            if (info.Source.IsRealPlayer && info.Source != voterRef)
            { LycansMods.Shared.Log.Info("[ModProposalRouter] Vote ignoré : le votant n'est pas l'expéditeur."); return; }
            try
            {
                // Garde-fou : état indisponible ou partie lancée --> vote ignoré.
                if (ModProposalState.Instance == null || GameManager.State == null || GameManager.State.Current != GameState.EGameState.Pregame) return;
                if (ModProposalState.Instance.GetStatus(slotIndex) != ProposalStatus.Voting)
                { LycansMods.Shared.Log.Info("[ModProposalRouter] Vote ignoré : créneau " + slotIndex + " pas en vote."); return; }
                ModProposalState.Instance.ApplyVote(slotIndex, voterRef.PlayerId, voteFor);
                LycansMods.Shared.Log.Info("[ModProposalRouter] Vote reçu : créneau=" + slotIndex + " joueur=" + voterRef.PlayerId + " pour=" + voteFor);
            }
            catch (System.Exception e) { LycansMods.Shared.Log.Error("[ModProposalRouter] Rpc_CastVote a échoué : " + e); }
        }
    }
}
