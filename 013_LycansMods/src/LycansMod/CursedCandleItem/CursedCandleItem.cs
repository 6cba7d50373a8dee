using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.CursedCandleItem
{
    /// <summary>
    /// The cursed candle: a held item with no effect of its own. Using it has the
    /// server place a cursed candle at the player's feet (Plugin.ServerPlace).
    /// </summary>
    public sealed class CursedCandleItem : Item
    {
        public override void Spawned()
        {
            base.Spawned();
            // One candle, used instantly, whatever the base prefab says.
            initialQuantity = 1;
            triggerDelay = 0f;
            resetDelay = 0f;
            animationDuration = 0f;
            destroyWhenEmpty = true;
            // Collider and renderers come from the built child art, since the base prefab's may
            // not match.
            itemCollider = GetComponentInChildren<Collider>();
            if (meshRenderers == null || meshRenderers.Length == 0)
                meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            sprite = Plugin.IconSprite;
            // Only the state authority writes the networked quantity.
            if (HasStateAuthority) ItemQuantity = 1;
        }

        public override bool CanUseItem()
        {
            // Usable only during the game phase, never in lobby or vote.
            return GameManager.LocalGameState == GameState.EGameState.Play;
        }

        public override void ItemTriggered()
        {
            // Placing happens on the authority only.
            var player = PlayerRegistry.GetPlayer(Owner);
            // Clients reach here too; the check keeps placement to the authority only.
            if (player != null && HasStateAuthority)
                Plugin.ServerPlace(player);
        }

        public override void ItemCollected() { }
        public override void ItemCancelled() { }
        public override void AnimationStarted() { }
        public override void AnimationCancelled() { }
        public override void AnimationEnded() { }
    }

    internal sealed class CandleTag : MonoBehaviour { public Vector3 At; }

}
