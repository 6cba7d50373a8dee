/*
 * Carries mod actions over the network through two static RPCs, each carrying an int hash, an
 * actor, an int value and a position. Install registers the behaviour with ModNetworkHub and gives
 * ActionRequests a sender that calls Rpc_Broadcast or Rpc_Request. The two Rpc methods are both
 * the local entry point and the receiving side. The invokers read the message and set
 * NetworkBehaviourUtils.InvokeRpc before calling them, and that flag is what tells the two paths
 * apart. Send and Read must lay out the payload the same way: header, padding to 4 bytes, then six
 * 4-byte fields.
 */
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Core
{
    /// <summary>
    /// Acheminement réseau des actions des mods par un RPC commun.
    /// L'hôte distribue ; un client renvoie vers l'hôte.
    /// </summary>
    [NetworkBehaviourWeaved(0)]
    public sealed class ActionRouter : NetworkBehaviour
    {
        /// <summary>
        /// Must run once at startup so the sender exists before a mod asks for an action. The
        /// lambda reads GameManager.Instance.Runner on every call instead of capturing one runner.
        /// </summary>
        public static void Install()
        {
            ModNetworkHub.Register<ActionRouter>();

            ActionRequests.PublishSender((broadcast, hash, actor, value, position) =>
            {
                NetworkRunner runner = GameManager.Instance?.Runner;
                // Without a runner the action is dropped: it is neither sent nor applied locally.
                if (runner == null)
                {
                    return;
                }

                if (broadcast)
                {
                    Rpc_Broadcast(runner, hash, actor, value, position);
                }
                else
                {
                    Rpc_Request(runner, hash, actor, value, position);
                }
            });
        }

        [Rpc]
        public static void Rpc_Request(
            NetworkRunner runner, int hash, int actor, int value, Vector3 position)
        {
            // On a client, a local call is forwarded to the host. A call that arrives through the
            // invoker (flag set) only clears the flag, so a client never dispatches a request
            // itself.
            if (runner.IsServer == false)
            {
                // Client : renvoi vers l'hôte.
                if (NetworkBehaviourUtils.InvokeRpc)
                {
                    NetworkBehaviourUtils.InvokeRpc = false;
                    return;
                }

                // Nothing is sent while a past tick is being re-simulated, since that would repeat
                // the send, or when no connection exists to carry it.
                if (runner.Stage == SimulationStages.Resimulate
                    || runner.HasAnyActiveConnections() == false)
                {
                    return;
                }

                Send(runner, REQUEST, hash, actor, value, position);
                return;
            }

            // Hôte : applique l'action.
            NetworkBehaviourUtils.InvokeRpc = false;
            // Both a local call on the host and a request received from a client end here, so a
            // request is applied on the host only.
            ActionRequests.Dispatch(hash, actor, value, position);
        }

        [Rpc]
        public static void Rpc_Broadcast(
            NetworkRunner runner, int hash, int actor, int value, Vector3 position)
        {
            // A received broadcast is applied on whichever machine gets it. The flag is cleared
            // first so the next local call is not taken for a received one.
            if (NetworkBehaviourUtils.InvokeRpc)
            {
                // Application sur chaque machine, hôte compris.
                NetworkBehaviourUtils.InvokeRpc = false;
                ActionRequests.Dispatch(hash, actor, value, position);
                return;
            }

            // Only the host starts a broadcast. A client's local call, or any call during
            // re-simulation, is dropped without being applied.
            if (runner.IsServer == false || runner.Stage == SimulationStages.Resimulate)
            {
                return;
            }

            // With no peers nothing is sent, but the host still applies the action below.
            if (runner.HasAnyActiveConnections())
            {
                Send(runner, BROADCAST, hash, actor, value, position);
            }

            // L'hôte applique aussi localement.
            ActionRequests.Dispatch(hash, actor, value, position);
        }

        // Le weaver résout l'invoker statique par la signature de la méthode.
        private const string REQUEST =
            "System.Void LycansMod.Core.ActionRouter::Rpc_Request(" +
            "Fusion.NetworkRunner,System.Int32,System.Int32,System.Int32,UnityEngine.Vector3)";

        /// <summary>
        /// GetRpcStaticIndexOrThrow finds the RPC by this exact text, so renaming a method or
        /// changing a parameter type means changing its constant too.
        /// </summary>
        private const string BROADCAST =
            "System.Void LycansMod.Core.ActionRouter::Rpc_Broadcast(" +
            "Fusion.NetworkRunner,System.Int32,System.Int32,System.Int32,UnityEngine.Vector3)";

        /// <summary>
        /// Builds the message by hand in a 32-byte buffer: the RPC header, padding up to a multiple
        /// of 4, then hash, actor, value and the three position floats, 24 bytes in all.
        /// </summary>
        private static void Send(
            NetworkRunner runner,
            string signature,
            int hash,
            int actor,
            int value,
            Vector3 position)
        {
            unsafe
            {
                SimulationMessage* message = SimulationMessage.Allocate(
                    runner.Simulation, 32);
                byte* data = SimulationMessage.GetData(message);

                int offset = RpcHeader.Write(
                    RpcHeader.Create(NetworkBehaviourUtils.GetRpcStaticIndexOrThrow(signature)),
                    data);
                // Rounds up to a multiple of 4: adding 3 and clearing the two low bits turns 5
                // into 8 and leaves 8 as 8.
                offset = (offset + 3) & -4;

                // Lecture à l'invoke dans le même ordre.
                *(int*)(data + offset) = hash;
                offset += 4;
                *(int*)(data + offset) = actor;
                offset += 4;
                *(int*)(data + offset) = value;
                offset += 4;
                *(float*)(data + offset) = position.x;
                offset += 4;
                *(float*)(data + offset) = position.y;
                offset += 4;
                *(float*)(data + offset) = position.z;
                offset += 4;

                // Offset counts bits, hence the factor 8. With an 8-byte aligned header, the
                // payload ends at byte 32, which is 256 bits.
                message->Offset = offset * 8;
                // Marks the message as a static RPC, matching the static invokers below.
                message->SetStatic();
                runner.SendRpc(message);
            }
        }

        private static unsafe void Read(
            SimulationMessage* message,
            out int hash,
            out int actor,
            out int value,
            out Vector3 position)
        {
            // In the next line + binds before &, so the header size is rounded exactly as Send
            // did. The fields are then read back in the order Send wrote them.
            byte* data = SimulationMessage.GetData(message);

            // Taille de l'en-tête, alignée sur 4 octets.
            int offset = RpcHeader.ReadSize(data) + 3 & -4;
            hash = *(int*)(data + offset);
            offset += 4;
            actor = *(int*)(data + offset);
            offset += 4;
            value = *(int*)(data + offset);
            offset += 4;

            float x = *(float*)(data + offset);
            offset += 4;
            float y = *(float*)(data + offset);
            offset += 4;
            float z = *(float*)(data + offset);
            position = new Vector3(x, y, z);
        }

        /// <summary>
        /// Bound to Rpc_Request through the signature constant. Preserve keeps Unity from stripping
        /// it, since no code calls it directly.
        /// </summary>
        [NetworkRpcStaticWeavedInvokerAttribute(REQUEST)]
        [UnityEngine.Scripting.Preserve]
        private static unsafe void Rpc_Request_0040Invoker(
            NetworkRunner runner, SimulationMessage* message)
        {
            Read(message, out int hash, out int actor, out int value, out Vector3 position);
            // The flag makes Rpc_Request take its receiving branch instead of sending the action
            // again.
            NetworkBehaviourUtils.InvokeRpc = true;
            Rpc_Request(runner, hash, actor, value, position);
        }

        /// <summary>
        /// Same as the request invoker, bound to Rpc_Broadcast.
        /// </summary>
        [NetworkRpcStaticWeavedInvokerAttribute(BROADCAST)]
        [UnityEngine.Scripting.Preserve]
        private static unsafe void Rpc_Broadcast_0040Invoker(
            NetworkRunner runner, SimulationMessage* message)
        {
            Read(message, out int hash, out int actor, out int value, out Vector3 position);
            NetworkBehaviourUtils.InvokeRpc = true;
            Rpc_Broadcast(runner, hash, actor, value, position);
        }
    }
}
