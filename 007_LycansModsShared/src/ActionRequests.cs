using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Actions réseau des mods, sans RPC propre à chaque mod : une action nommée porte un joueur
    /// (son index), un entier et une position. <see cref="Request"/> part vers l'hôte, qui applique
    /// l'action ; <see cref="Broadcast"/>, envoyé par l'hôte, l'applique sur chaque machine, hôte
    /// compris. Le transport (un RPC commun) est celui de Lycans Core, publié par
    /// <see cref="PublishSender"/> ; sur le fil, le nom de l'action voyage en hachage
    /// (<see cref="ModProposals.Hash"/>).
    /// </summary>
    public static class ActionRequests
    {
        private const string HandlersKey = "lycans.mods.actions.handlers";
        private const string SenderKey = "lycans.mods.actions.sender";

        /// <summary>
        /// Le gestionnaire d'une action, appelé sur la machine qui la reçoit (l'hôte pour une
        /// requête, chaque machine pour une diffusion). Un nouveau gestionnaire sous le même nom
        /// remplace l'ancien.
        /// </summary>
        public static void Register(string action, Action<PlayerController, int, Vector3> handler)
        {
            int hash = ModProposals.Hash(action);
            Dictionary<int, object[]> handlers = Handlers();
            object[] existing;
            if (handlers.TryGetValue(hash, out existing) && (string)existing[0] != action)
                Log.Error("[Actions] « " + action + " » a le même hachage que « " + existing[0] + " » : l'ancienne action est remplacée.");
            handlers[hash] = new object[] { action, handler };
        }

        /// <summary>Demande à l'hôte d'appliquer l'action (sur l'hôte : appliquée tout de suite).</summary>
        public static void Request(string action, PlayerController actor, int value, Vector3 position = default(Vector3))
        {
            Send(false, action, actor, value, position);
        }

        /// <summary>Depuis l'hôte : l'action s'applique sur chaque machine, dont l'hôte.</summary>
        public static void Broadcast(string action, PlayerController actor, int value, Vector3 position = default(Vector3))
        {
            Send(true, action, actor, value, position);
        }

        /// <summary>
        /// La machine qui contrôle ce joueur (son autorité d'entrée) : c'est elle qui envoie la
        /// requête, une seule fois, même quand l'hôte et le client simulent tous deux l'appui.
        /// </summary>
        public static bool ShouldSendFrom(PlayerController player)
        {
            if (player == null || player.Object == null || !player.HasInputAuthority) return false;
            // Les ticks rejoués (resimulation côté client) ne renvoient rien.
            return player.Runner == null || player.Runner.IsForward;
        }

        /// <summary>
        /// Publié par Lycans Core : (diffusion ?, hachage, index du joueur, valeur, position).
        /// </summary>
        public static void PublishSender(Action<bool, int, int, int, Vector3> sender)
        {
            AppDomain.CurrentDomain.SetData(SenderKey, sender);
        }

        /// <summary>Appelé par le transport à la réception : applique l'action sur cette machine.</summary>
        public static void Dispatch(int hash, int actor, int value, Vector3 position)
        {
            object[] entry;
            if (!Handlers().TryGetValue(hash, out entry))
            {
                Log.Throttled("actions.unknown." + hash, 30f, "[Actions] Action inconnue reçue (hachage " + hash + ") : un mod manque sur cette machine ?");
                return;
            }
            // Un index inconnu (joueur parti) donne un joueur null, que le gestionnaire écarte.
            PlayerController player = actor >= 0 ? PlayerLookup.ByIndex(actor) : null;
            try { ((Action<PlayerController, int, Vector3>)entry[1])(player, value, position); }
            catch (Exception e) { Log.Error("[Actions] « " + entry[0] + " » en erreur : " + e); }
        }

        private static void Send(bool broadcast, string action, PlayerController actor, int value, Vector3 position)
        {
            Action<bool, int, int, int, Vector3> sender = AppDomain.CurrentDomain.GetData(SenderKey) as Action<bool, int, int, int, Vector3>;
            if (sender == null)
            {
                Log.Throttled("actions.nosender", 30f, "[Actions] « " + action + " » non envoyée : Lycans Core (transport des actions) n'est pas chargé.");
                return;
            }
            sender(broadcast, ModProposals.Hash(action), actor != null ? actor.Index : -1, value, position);
        }

        private static Dictionary<int, object[]> Handlers()
        {
            Dictionary<int, object[]> handlers = AppDomain.CurrentDomain.GetData(HandlersKey) as Dictionary<int, object[]>;
            if (handlers == null)
            {
                handlers = new Dictionary<int, object[]>();
                AppDomain.CurrentDomain.SetData(HandlersKey, handlers);
            }
            return handlers;
        }
    }
}
