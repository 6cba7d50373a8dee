/*
 * Defines the echolocation potion effect by overriding the CustomEffect settings: translation key,
 * light-blue tint, negative kind and a 20-second default duration.
 */
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.EcholocationPotion
{
    // Effet de potion « Écholocation » (durée par défaut : 20 s).
    public sealed class EcholocationEffect : CustomEffect
    {
        /// <summary>
        /// This key must match the one Plugin passes to Translations.Add.
        /// </summary>
        protected override string TranslateKey => "DUCK_EFFECT_ECHOLOCATION";
        protected override Color EffectColor => new Color(0.35f, 0.85f, 1f);
        protected override Effect.EffectType Kind => Effect.EffectType.Negative;
        protected override float DefaultDuration => 20f;
    }
}
