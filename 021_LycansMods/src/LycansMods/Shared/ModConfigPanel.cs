using System;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>Rôles étendus des mods.</summary>
    public enum ExtendedRole
    {
        Villager,
        Alchemist,
        Hunter,
        Wolf,
        Porcupines,
        Knight,
        Alpha,
        Snake,
        LittleGirl,
        /// <summary>
        /// Value checked by the Rat plugin for role membership and display.
        /// </summary>
        Rat,
        None,
        Maire,
        BigWolf,
        Chef
    }

    /// <summary>Décision d'un mod sur un déplacement.</summary>
    public enum CanMoveDecision
    {
        /// <summary>Aucune opinion : l'original décide.</summary>
        NoOpinion,

        /// <summary>Le mod autorise.</summary>
        Allow,

        /// <summary>Le mod refuse.</summary>
        Deny,
    }

    /// <summary>Phase d'une étape de pipeline.</summary>
    public enum HookPhase
    {
        Before,
        After
    }

    /// <summary>Type d'un champ de réglage.</summary>
    public enum ModConfigFieldType
    {
        Bool,
        Int,
        Float,
        Choice
    }

    /// <summary>État d'une proposition.</summary>
    public enum ProposalStatus
    {
        Empty,
        PendingHost,
        Voting,
        Accepted,
        Rejected
    }
}
