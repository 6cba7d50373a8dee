using LycansMods.Shared;
using Fusion;
using Managers;

namespace LycansMod.EchangePotion
{
    /// <summary>
    /// Effet d'Échange : pendant la durée de l'effet, le buveur peut viser un joueur puis
    /// interagir pour le choisir ; à la fin de l'effet, s'il est en vie, il échange sa place
    /// avec ce joueur (ou, personne de choisi, avec un joueur vivant tiré au hasard).
    /// </summary>
    public sealed class EchangeEffect : CustomEffect
    {
        protected override string TranslateKey => "DUCK_EFFECT_ECHANGE";

        protected override UnityEngine.Color EffectColor => new UnityEngine.Color(0.3f, 0.75f, 0.7f);

        protected override EffectType Kind => EffectType.Neutral;

        protected override float DefaultDuration => 10f;

        /// <summary>Fin de l'effet : côté autorité, déclenche l'échange pour le buveur.</summary>
        public override void RemoveEffectFromPlayerSpecific(PlayerRef player)
        {
            base.RemoveEffectFromPlayerSpecific(player);
            // Only the state authority swaps, so the teleport happens once; Object is null after
            // despawn.
            if (Object != null && HasStateAuthority)
                Plugin.Swap(PlayerRegistry.GetPlayer(player));
        }
    }
}
