using UnityEngine;

namespace LycansMods.Shared {
    /// <summary>Rôles additionnels non natifs de LMM. Le vanilla d'un joueur reste Villager.</summary>
    public enum ExtendedRole {
        Villager,
        Alchemist,
        Hunter,
        Wolf,
        Porcupines,
        Knight,
        Alpha,
        Snake,
        LittleGirl,
        Rat,
        None,
        Maire,
        BigWolf,
        Chef,
        Judge,
        Hermit,
        Saboteur,
        Carpenter,
        Merchant,
        Necromancer,
        Beast
    }
}
