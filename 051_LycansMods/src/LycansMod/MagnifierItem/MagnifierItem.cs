using Fusion;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.MagnifierItem
{
    /// <summary>
    /// La loupe : un objet à usage unique qui, utilisé en partie près d'un cadavre,
    /// l'examine (voir Plugin.Inspect) ; le résultat n'est montré qu'à son utilisateur.
    /// </summary>
    public sealed class MagnifierItem : Item
    {
        // un seul exemplaire par copie, sans délai ni animation
        public override void Spawned()
        {
            base.Spawned();
            // A quantity of 1 together with destroyWhenEmpty makes the item single-use.
            initialQuantity = 1;
            triggerDelay = 0f; resetDelay = 0f; animationDuration = 0f;
            destroyWhenEmpty = true;
            itemCollider = GetComponentInChildren<Collider>();
            if (meshRenderers == null || meshRenderers.Length == 0)
                meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            // icône partagée : portrait du modèle, sinon icône peinte
            sprite = Plugin.IconSprite;
            // Only the state authority writes the networked quantity.
            if (HasStateAuthority) ItemQuantity = 1;
        }

        /// <summary>
        /// The corpse check uses the same nearest-corpse search and reach as ItemTriggered.
        /// </summary>
        public override bool CanUseItem() =>
            GameManager.LocalGameState == GameState.EGameState.Play
            && Plugin.NearestCorpse(PlayerRegistry.GetPlayer(Owner)) != null;

        public override void ItemTriggered()
        {
            var user = PlayerRegistry.GetPlayer(Owner);
            var corpse = Plugin.NearestCorpse(user);
            // The inspection runs only on the state authority, because the death records are kept
            // only on the server.
            if (user != null && corpse != null && HasStateAuthority)
                Plugin.Inspect(user, corpse);
        }

        public override void ItemCollected() { }
        public override void ItemCancelled() { }
        public override void AnimationStarted() { }
        public override void AnimationCancelled() { }
        public override void AnimationEnded() { }
    }
}
