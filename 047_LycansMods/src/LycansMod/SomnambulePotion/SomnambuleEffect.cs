/*
 * Sets up a negative potion effect through CustomEffect's overridable properties: a translation
 * key, a blue-grey colour, and a 20-second duration that is used only when none was set.
 */
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.SomnambulePotion
{
    /// <summary>Effet de la potion : négatif, 20 s par défaut.</summary>
    public sealed class SomnambuleEffect : CustomEffect
    {
        protected override string TranslateKey => "DUCK_EFFECT_SOMNAMBULE";

        protected override Color EffectColor => new Color(0.55f, 0.60f, 0.85f);

        protected override EffectType Kind => EffectType.Negative;

        protected override float DefaultDuration => 20f;
    }
}
