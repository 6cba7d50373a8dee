using System;
using UnityEngine;

namespace LycansMods.Shared
{
    // Rôles. Les index pour le jeu sont obligatoirement les index VANILLA
    // (hôte et clients doivent parler le même langage).
    public enum ExtendedRole
    {
        // ---- Index VANILLA : ne JAMAIS changer l'ordre (Alchemist=1 ... Porcupines=4 ... None=10),
        // sinon aucun index ne correspond plus au jeu.
        Villager = 0, Alchemist = 1, Hunter = 2, Wolf = 3, Porcupines = 4,
        /// <summary>
        /// None sits at 10, between the vanilla roles and the additions, so a role value of 10
        /// means no role.
        /// </summary>
        Knight = 5, Alpha = 6, Snake = 7, LittleGirl = 8, Rat = 9, None = 10,
        // ---- Ajouts (>= 11) : TOUJOURS ajouter à la fin, jamais modifier.
        Maire = 11, BigWolf = 12, Chef = 13, Judge = 14, Hermit = 15,
        Saboteur = 16, Carpenter = 17, Merchant = 18
    }

    /// <summary>
    /// Zero is the neutral value in each of these enums, so a default-initialised field reads as
    /// empty or no opinion.
    /// </summary>
    public enum ProposalStatus { Empty = 0, PendingHost = 1, Voting = 2, Accepted = 3, Rejected = 4 }
    public enum VictoryDecision { NoOpinion = 0, Continue = 1, Village = 2, Wolves = 3 }
    public enum CanMoveDecision { NoOpinion = 0, Allow = 1, Deny = 2 }
    public enum HookPhase { Before = 0, After = 1 }
    public enum ModConfigFieldType { Bool = 0, Int = 1, Float = 2, Choice = 3 }
}
