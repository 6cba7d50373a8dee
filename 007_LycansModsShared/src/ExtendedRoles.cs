using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Rôles étendus (Maire, Rat, Alpha…) en plus du rôle natif du jeu, un par créneau de joueur
    /// (son index), et un rôle secondaire (Saboteur, Marchand…). Le mod Rôles les porte sur le
    /// réseau et publie ses accès (<see cref="PublishImplementation"/>,
    /// <see cref="PublishSecondary"/>) ; les mods de rôle y déclarent l'affichage de leur rôle
    /// et leurs rôles secondaires. Tout passe par l'AppDomain.
    /// </summary>
    public static class ExtendedRoles
    {
        /// <summary>Camp d'un rôle secondaire : à qui il peut être donné.</summary>
        public enum SecondaryCamp
        {
            Village = 0,
            Wolves = 1,
            All = 2,
        }

        // [get (Func<int, ExtendedRole>), set (Action<int, ExtendedRole>), nombre de créneaux]
        private const string ImplementationKey = "lycans.mods.roles.implementation";
        // [get (Func<int, int>), set (Action<int, int>)]
        private const string SecondaryKey = "lycans.mods.roles.secondary";
        // rôle → [clé de traduction, couleur, montre ses alliés, montre l'allié (Func<bool>), texte privé (Func<string>)]
        private const string DisplaysKey = "lycans.mods.roles.displays";
        // rôle → [camp (int), disponible (Func<bool>)]
        private const string SecondaryDefinitionsKey = "lycans.mods.roles.secondaries";

        /// <summary>Le mod Rôles est chargé : les rôles étendus existent.</summary>
        public static bool IsAvailable
        {
            get { return AppDomain.CurrentDomain.GetData(ImplementationKey) is object[]; }
        }

        public static void PublishImplementation(Func<int, ExtendedRole> get, Action<int, ExtendedRole> set, int slotCount)
        {
            AppDomain.CurrentDomain.SetData(ImplementationKey, new object[] { get, set, slotCount });
        }

        public static void PublishSecondary(Func<int, int> get, Action<int, int> set)
        {
            AppDomain.CurrentDomain.SetData(SecondaryKey, new object[] { get, set });
        }

        /// <summary>Le rôle étendu du joueur de cet index ; None sans le mod Rôles ou hors créneaux.</summary>
        public static ExtendedRole Get(int index)
        {
            object[] implementation = AppDomain.CurrentDomain.GetData(ImplementationKey) as object[];
            if (implementation == null || index < 0 || index >= (int)implementation[2]) return ExtendedRole.None;
            return ((Func<int, ExtendedRole>)implementation[0])(index);
        }

        public static ExtendedRole Get(PlayerController player)
        {
            return player != null ? Get(player.Index) : ExtendedRole.None;
        }

        /// <summary>Hôte : donne ce rôle étendu au joueur de cet index.</summary>
        public static void Set(int index, ExtendedRole role)
        {
            object[] implementation = AppDomain.CurrentDomain.GetData(ImplementationKey) as object[];
            if (implementation == null)
            {
                Log.Warning("[Roles] Rôle " + role + " non donné (index " + index + ") : le mod Rôles n'est pas chargé.");
                return;
            }
            ((Action<int, ExtendedRole>)implementation[1])(index, role);
        }

        /// <summary>Le rôle secondaire ; Villager quand il n'y en a pas.</summary>
        public static ExtendedRole GetSecondary(PlayerController player)
        {
            object[] secondary = AppDomain.CurrentDomain.GetData(SecondaryKey) as object[];
            if (secondary == null || player == null) return ExtendedRole.Villager;
            return (ExtendedRole)((Func<int, int>)secondary[0])(player.Index);
        }

        /// <summary>Le joueur a ce rôle, en principal ou en secondaire.</summary>
        public static bool Has(PlayerController player, ExtendedRole role)
        {
            return player != null && (Get(player) == role || GetSecondary(player) == role);
        }

        /// <summary>
        /// Du camp des loups : loup natif, ou rôle étendu de la famille des loups (Loup, Alpha, Grand
        /// Loup, Serpent).
        /// </summary>
        public static bool IsWolfTeam(PlayerController player)
        {
            if (player == null) return false;
            if (player.Role == PlayerController.PlayerRole.Wolf) return true;
            ExtendedRole role = Get(player);
            return role == ExtendedRole.Wolf || role == ExtendedRole.Alpha || role == ExtendedRole.BigWolf || role == ExtendedRole.Snake;
        }

        /// <summary>
        /// Affichage d'un rôle : sa clé dans la table « UI Text », sa couleur ; showMates : la liste de
        /// ses alliés loups est montrée aux spectateurs ; showAlly : l'allié est montré au joueur ;
        /// privateText : un texte qui remplace la liste des alliés (un score…).
        /// </summary>
        public static void RegisterDisplay(ExtendedRole role, string translateKey, Color color, bool showMates = true,
            Func<bool> showAlly = null, Func<string> privateText = null)
        {
            Table(DisplaysKey)[(int)role] = new object[] { translateKey, color, showMates, showAlly, privateText };
        }

        public static bool TryGetDisplay(ExtendedRole role, out string translateKey, out Color color, out bool showMates,
            out Func<bool> showAlly, out Func<string> privateText)
        {
            object[] display;
            if (!Table(DisplaysKey).TryGetValue((int)role, out display))
            {
                translateKey = null;
                color = Color.white;
                showMates = false;
                showAlly = null;
                privateText = null;
                return false;
            }
            translateKey = (string)display[0];
            color = (Color)display[1];
            showMates = (bool)display[2];
            showAlly = display[3] as Func<bool>;
            privateText = display[4] as Func<string>;
            return true;
        }

        /// <summary>Un rôle secondaire, tiré en début de manche tant que available renvoie vrai.</summary>
        public static void RegisterSecondary(ExtendedRole role, SecondaryCamp camp, Func<bool> available)
        {
            Table(SecondaryDefinitionsKey)[(int)role] = new object[] { (int)camp, available ?? (() => true) };
        }

        /// <summary>rôle (int) → [camp (int), disponible (Func&lt;bool&gt;)], trié par rôle.</summary>
        public static SortedDictionary<int, object[]> SecondaryDefinitions()
        {
            return Table(SecondaryDefinitionsKey);
        }

        private static SortedDictionary<int, object[]> Table(string key)
        {
            SortedDictionary<int, object[]> table = AppDomain.CurrentDomain.GetData(key) as SortedDictionary<int, object[]>;
            if (table == null)
            {
                table = new SortedDictionary<int, object[]>();
                AppDomain.CurrentDomain.SetData(key, table);
            }
            return table;
        }
    }
}
