using System;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// L'API des succès que les mods appellent : le mod des succès publie son implémentation
    /// (op, clé, valeur, nombre) ; sans lui, chaque appel est sans effet.
    /// Ops : « inc » (compteur), « max » (record), « set » (ensemble de valeurs), « unlock ».
    /// Une clé « game.… » ne vaut que pour la partie en cours.
    /// </summary>
    public static class Achievements
    {
        private const string ApplyKey = "lycans.achievements.apply";
        private const string SoloWinnersKey = "lycans.achievements.soloWinners";
        /// <summary>
        /// Action name the achievements mod registers; the hash of "op|key" travels as the value
        /// and the count as position.x.
        /// </summary>
        private const string ReportAction = "achievements.report";

        /// <summary>Installé par le mod des succès : (op, clé, valeur d'ensemble, nombre).</summary>
        public static void Publish(Action<string, string, string, long> apply)
        {
            AppDomain.CurrentDomain.SetData(ApplyKey, apply);
        }

        /// <summary>Ajoute <paramref name="n"/> au compteur du joueur local.</summary>
        public static void Increment(string key, long n = 1)
        {
            Apply("inc", key, null, n);
        }

        /// <summary>Garde la plus grande valeur vue pour ce record du joueur local.</summary>
        public static void SetMax(string key, long value)
        {
            Apply("max", key, null, value);
        }

        /// <summary>Ajoute une valeur (sans doublon) à un ensemble du joueur local.</summary>
        public static void AddToSet(string key, string value)
        {
            Apply("set", key, value, 1);
        }

        /// <summary>Débloque un succès du joueur local (accordé en fin de partie).</summary>
        public static void Unlock(string id)
        {
            Apply("unlock", id, null, 1);
        }

        /// <summary>
        /// Compte un succès pour <paramref name="player"/>, où qu'il joue : appliqué ici pour le
        /// joueur local, sinon diffusé (par l'hôte) et appliqué sur sa seule machine.
        /// </summary>
        public static void ReportTo(PlayerController player, string op, string key, long n = 1)
        {
            if (player == null || string.IsNullOrEmpty(op) || string.IsNullOrEmpty(key)) return;
            if (player == PlayerController.Local)
            {
                Apply(op, key, null, n);
                return;
            }
            // Every machine receives the broadcast; the achievements mod keeps it only where the
            // actor is the local player, so the host's own profile is never touched here.
            ActionRequests.Broadcast(ReportAction, player, ModProposals.Hash(op + "|" + key), new Vector3(n, 0f, 0f));
        }

        /// <summary>
        /// Gagnants d'une fin de partie « solo » (Nécromancien et sa Bête…), par index de joueur ;
        /// null pour le décompte habituel (loups contre village).
        /// </summary>
        public static int[] SoloWinners
        {
            get { return AppDomain.CurrentDomain.GetData(SoloWinnersKey) as int[]; }
        }

        public static void SetSoloWinners(int[] winners)
        {
            AppDomain.CurrentDomain.SetData(SoloWinnersKey, winners);
        }

        private static void Apply(string op, string key, string value, long n)
        {
            Action<string, string, string, long> apply = AppDomain.CurrentDomain.GetData(ApplyKey)
                as Action<string, string, string, long>;
            if (apply != null && key != null) apply(op, key, value, n);
        }
    }
}
