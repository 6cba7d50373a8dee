using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.ChalkItem
{
    /// <summary>
    /// The chalk in hand. Never used up: the first use opens the poster editor, the use while
    /// placing puts the poster on the wall (PosterEditor.OnUse, on the holder's machine).
    /// </summary>
    public sealed class ChalkItem : Item
    {
        public override void Spawned()
        {
            base.Spawned();
            initialQuantity = int.MaxValue;
            triggerDelay = 0f;
            resetDelay = 0.5f;
            animationDuration = 0f;
            destroyWhenEmpty = false;
            itemCollider = GetComponentInChildren<Collider>();
            if (meshRenderers == null || meshRenderers.Length == 0)
            {
                meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            }
            sprite = Plugin.IconSprite;
            if (HasStateAuthority)
            {
                ItemQuantity = int.MaxValue;
            }
        }

        public override bool CanUseItem()
        {
            PlayerController owner = PlayerRegistry.GetPlayer(Owner);
            return owner != null && !owner.IsDead && GameManager.LocalGameState == GameState.EGameState.Play;
        }

        public override void ItemTriggered()
        {
            // Every peer simulating the holder gets here; only the holder's own machine edits.
            if (PlayerRegistry.GetPlayer(Owner) == PlayerController.Local && PosterEditor.Instance != null)
            {
                PosterEditor.Instance.OnUse();
            }
        }

        public override void ItemCollected() { }
        public override void ItemCancelled() { }
        public override void AnimationStarted() { }
        public override void AnimationCancelled() { }
        public override void AnimationEnded() { }
    }
}
