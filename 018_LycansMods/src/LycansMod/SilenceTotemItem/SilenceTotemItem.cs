/*
 * A one-use inventory item. Triggering it on the machine with state authority calls Plugin.Place
 * for its owner, which broadcasts the totem to everyone. The item can be used only during Play,
 * and its other callbacks do nothing.
 */
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.SilenceTotemItem
{
    /// <summary>
    /// Totem de silence : le poser fait étouffer les voix et les bruits dans une
    /// petite zone pendant quelques secondes. N'importe qui peut le retirer.
    /// </summary>
    public sealed class SilenceTotemItem : Item
    {
        public override void Spawned()
        {
            base.Spawned();

            // One charge with no trigger, reset or animation delay, and the item is destroyed once
            // that charge is used.
            initialQuantity = 1;
            destroyWhenEmpty = true;
            triggerDelay = 0f;
            resetDelay = 0f;
            animationDuration = 0f;

            itemCollider = GetComponentInChildren<Collider>();
            sprite = Plugin.IconSprite;

            // Only the state authority writes the networked quantity.
            if (HasStateAuthority)
            {
                ItemQuantity = 1;
            }
        }

        public override bool CanUseItem()
        {
            return GameManager.LocalGameState == GameState.EGameState.Play;
        }

        public override void ItemTriggered()
        {
            PlayerController owner = PlayerRegistry.GetPlayer(Owner);
            // The authority check keeps the placement from being broadcast by more than the
            // authoritative instance.
            if (owner != null && HasStateAuthority)
            {
                Plugin.Place(owner);
            }
        }

        public override void ItemCollected()
        {
        }

        public override void ItemCancelled()
        {
        }

        public override void AnimationStarted()
        {
        }

        public override void AnimationCancelled()
        {
        }

        public override void AnimationEnded()
        {
        }
    }
}
