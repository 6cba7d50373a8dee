using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Barricade
{
    /// <summary>Planks in hand: using them near a free opening starts a barricade;
    /// releasing the key or dropping the planks cancels it.</summary>
    [NetworkBehaviourWeaved(5)]
    public sealed class PlanksItem : Item
    {
        public override void Spawned()
        {
            base.Spawned();
            initialQuantity = 1;
            triggerDelay = 0f;
            resetDelay = 0.5f;
            animationDuration = 0f;
            // The planks must survive a use: they are destroyed by the server only when the build
            // completes.
            destroyWhenEmpty = false; // Quantity is not the point, "building" is.

            itemCollider = GetComponentInChildren<Collider>();
            if (meshRenderers == null || meshRenderers.Length == 0)
                meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            sprite = Plugin.IconSprite;

            // Only the state authority may write networked quantity.
            if (HasStateAuthority) ItemQuantity = 1;
        }

        public override bool CanUseItem()
        {
            var player = PlayerRegistry.GetPlayer(Owner);
            return GameManager.LocalGameState == GameState.EGameState.Play
                && !Barricades.IsBuilding(player) && Barricades.FreeSpotNear(player) >= 0;
        }

        public override void ItemTriggered()
        {
            // Only the server starts the build.
            if (!HasStateAuthority) return;
            Barricades.ServerStart(PlayerRegistry.GetPlayer(Owner));
        }

        // No particular feedback when picked up/cancelled/finished: the progress bar does it.
        public override void ItemCollected() { }
        public override void ItemCancelled() { }
        public override void AnimationStarted() { }
        public override void AnimationCancelled() { }
        public override void AnimationEnded() { }
    }
}
