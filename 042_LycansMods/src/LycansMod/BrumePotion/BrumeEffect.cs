/*
 * Defines the networked mist potion effect: a grey, neutral effect lasting 20 seconds by default
 * and labelled through its translation key.
 */
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.BrumePotion;

[NetworkBehaviourWeaved(3)]
public sealed class BrumeEffect : CustomEffect
{
    protected override string TranslateKey => "DUCK_EFFECT_BRUME";
    protected override Color EffectColor => new Color(0.75f, 0.75f, 0.75f);
    protected override EffectType Kind => EffectType.Neutral;
    protected override float DefaultDuration => 20f;
}
