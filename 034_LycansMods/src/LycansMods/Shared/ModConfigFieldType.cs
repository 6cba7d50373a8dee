/*
 * Lists the kinds of value a mod configuration field can hold.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LycansMods.Shared {
    public enum ModConfigFieldType {
        Bool,
        Int,
        Float,
        Choice
    }
}
