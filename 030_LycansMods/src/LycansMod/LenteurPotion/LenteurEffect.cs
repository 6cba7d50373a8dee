using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.LenteurPotion
{
    /// <summary>
    /// Potion de Lenteur : ralentit le buveur pendant qu'elle fait effet.
    /// </summary>
    public sealed class LenteurEffect : global::LycansMods.Shared.CustomEffect
    {
        /// <summary>
        /// This must match the key that Plugin registers with Translations.Add.
        /// </summary>
        protected override string TranslateKey => "DUCK_EFFECT_LENTEUR";

        protected override Color EffectColor => new Color(0.45f, 0.35f, 0.2f);

        protected override EffectType Kind => EffectType.Negative;

        /// <summary>
        /// Used only when the prefab's duration is not positive.
        /// </summary>
        protected override float DefaultDuration => 12f;
    }
}
