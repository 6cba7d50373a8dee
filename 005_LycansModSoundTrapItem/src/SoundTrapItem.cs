using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.SoundTrapItem
{
    /// <summary>
    /// The sound trap in hand: one use, which opens the placement window on the holder's machine
    /// (Plugin.OpenPlacement); the trap itself is placed from that window.
    /// </summary>
    public sealed class SoundTrapItem : Item
    {
        public override void Spawned()
        {
            base.Spawned();
            // Local settings, set on every peer; ItemQuantity is networked and written only by the
            // state authority.
            initialQuantity = 1;
            triggerDelay = 0f;
            resetDelay = 0f;
            animationDuration = 0f;
            destroyWhenEmpty = true;
            itemCollider = GetComponentInChildren<Collider>();
            if (meshRenderers == null || meshRenderers.Length == 0)
                meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            sprite = Plugin.IconSprite;
            if (HasStateAuthority) ItemQuantity = 1;
        }

        public override bool CanUseItem()
        {
            // A living holder, in a running game only.
            var holder = PlayerRegistry.GetPlayer(Owner);
            return holder != null && !holder.IsDead && GameManager.LocalGameState == GameState.EGameState.Play;
        }

        public override void ItemTriggered()
        {
            // Runs on every peer simulating the holder; OpenPlacement keeps the window to the
            // holder's own machine.
            Plugin.OpenPlacement(PlayerRegistry.GetPlayer(Owner));
        }

        public override void ItemCollected() { }
        public override void ItemCancelled() { }
        public override void AnimationStarted() { }
        public override void AnimationCancelled() { }
        public override void AnimationEnded() { }
    }

    /// <summary>Marks a placed trap; At is the broadcast position that removal sends back.</summary>
    internal sealed class SoundTrapTag : MonoBehaviour
    {
        public Vector3 At;
    }
}
