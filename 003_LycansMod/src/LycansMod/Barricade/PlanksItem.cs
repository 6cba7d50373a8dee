/*
 * Defines the planks item. It can be used while play is on, its owner has no build going and a
 * free spot or damaged portal is in reach. Triggering it makes the state authority pass the owner
 * to Barricades.ServerStart.
 */
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Barricade
{
    /// <summary>Les planches. Un seul usage — le maintien de la touche d'objet pose.</summary>
    [NetworkBehaviourWeaved(5)]
    public sealed class PlanksItem : Item
    {
        /// <summary>
        /// One use, no trigger delay and not destroyed when empty, since Barricades restores the
        /// quantity on abort and destroys the item on completion.
        /// </summary>
        public override void Spawned()
        {
            base.Spawned();
            initialQuantity = 1;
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
            // Only the state authority writes the networked quantity.
            if (HasStateAuthority)
            {
                ItemQuantity = 1;
            }
        }

        /// <summary>
        /// Checked against the local game state; ServerStart checks the same conditions again on
        /// the server.
        /// </summary>
        public override bool CanUseItem()
        {
            PlayerController owner = PlayerRegistry.GetPlayer(Owner);
            // Un portail endommagé se répare aussi, quand aucun emplacement n'est à portée.
            return GameManager.LocalGameState == GameState.EGameState.Play
                && !Barricades.IsBuilding(owner)
                && (Barricades.FreeSpotNear(owner) >= 0 || Barricades.PortalToRepair(owner) >= 0);
        }

        public override void ItemTriggered()
        {
            // Only the state authority starts a build.
            if (HasStateAuthority)
            {
                Barricades.ServerStart(PlayerRegistry.GetPlayer(Owner));
            }
        }

        public override void ItemCollected() { }
        public override void ItemCancelled() { }
        public override void AnimationStarted() { }
        public override void AnimationCancelled() { }
        public override void AnimationEnded() { }
    }
}
