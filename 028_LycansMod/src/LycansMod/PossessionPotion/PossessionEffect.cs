using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.PossessionPotion
{
    /// <summary>
    /// Effet « Possession » : sa traduction, sa couleur, son type et sa durée
    /// par défaut.
    /// </summary>
    public sealed class PossessionEffect : CustomEffect
    {
        /// <summary>
        /// Must match the key passed to Translations.Add in Plugin.Awake.
        /// </summary>
        protected override string TranslateKey =>
            "DUCK_EFFECT_POSSESSION";

        protected override Color EffectColor =>
            new Color(0.55f, 0.15f, 0.75f);

        protected override EffectType Kind => EffectType.Negative;
        /// <summary>
        /// Used only when no duration above zero is set before Awake runs.
        /// </summary>
        protected override float DefaultDuration =>
            15f;
    }
}
