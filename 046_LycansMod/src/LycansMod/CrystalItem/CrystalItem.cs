/*
 * A one-use pickup item: when its owner triggers it, it activates a closed portal and closes that
 * portal again after a configured delay. CanUseItem and ItemTriggered both rely on Plugin.Enabled
 * and Plugin.TargetPortal to find that portal. Only the peer with state authority opens the
 * portal. Closing happens later, in a coroutine.
 */
using System.Collections;
using Fusion;
using LycansMods.Shared;
using UnityEngine;
using Log = LycansMods.Shared.Log;

namespace LycansMod.CrystalItem
{
    /// <summary>Objet ramassable : consommé, il ouvre le portail visé.</summary>
    public sealed class CrystalItem : Item
    {
        public override void Spawned()
        {
            base.Spawned();
            // These values set up the base Item for a single immediate use, with no trigger, reset
            // or animation delay, and it is destroyed once empty.
            initialQuantity = 1;
            triggerDelay = 0f;
            resetDelay = 0f;
            animationDuration = 0f;
            destroyWhenEmpty = true;
            itemCollider = GetComponentInChildren<Collider>();
            sprite = ModAssets.Icon(typeof(Plugin).Assembly, "crystal_05_icon.png");
            // Only the instance with state authority writes ItemQuantity.
            if (HasStateAuthority)
                ItemQuantity = 1;
        }

        public override bool CanUseItem()
        {
            // Use is refused when the mod is disabled or when TargetPortal finds no closed portal,
            // whether aimed at or within reach.
            return Plugin.Enabled && Plugin.TargetPortal(PlayerRegistry.GetPlayer(Owner)) != null;
        }

        public override void ItemTriggered()
        {
            // Portail visé en état fermé, actif pendant OpenSeconds puis fermeture.
            Portal portal = Plugin.TargetPortal(PlayerRegistry.GetPlayer(Owner));
            // With state authority checked here, the portal is opened, the close is scheduled and
            // the log is written only on the authoritative instance.
            if (!Plugin.Enabled || portal == null || !HasStateAuthority) return;
            portal.Active = true;
            portal.Rpc_DisplayLight();
            // The coroutine runs on GameManager.Instance rather than on this item, so it keeps
            // running after the consumed crystal's object is gone.
            GameManager.Instance.StartCoroutine(CloseLater(portal, Plugin.OpenSeconds));
            Log.Info("[Crystal] Portail ouvert pour " + Plugin.OpenSeconds + " s.");
        }

        private static IEnumerator CloseLater(Portal portal, float delay)
        {
            yield return new WaitForSeconds(delay);
            // The portal may have been destroyed or closed during the wait, so it is reset only if
            // it is still active; with OpenSeconds 3 that check runs 3 s after opening.
            if (portal != null && portal.Active)
                portal.ResetPortal();
        }

        public override void ItemCollected()
        {
            // A collected crystal is moved to the origin and deactivated rather than destroyed.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            gameObject.SetActive(false);
        }

        public override void ItemCancelled() { }
        public override void AnimationStarted() { }
        public override void AnimationCancelled() { }
        public override void AnimationEnded() { }
    }
}
