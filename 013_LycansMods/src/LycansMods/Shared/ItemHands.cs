/*
 * Replaces a player's held item with a spawned copy at their feet, and can hand out a registered
 * custom item. DropHeld runs only on the server. It chooses the spawn route by the held item: a
 * registered custom key first, then bullets, then potions matched by effect name, then the first
 * spawnable prefab of exactly the same runtime type. The held item is destroyed only after a copy
 * has been spawned; otherwise the method returns false and the hand is left unchanged. Give drops
 * what is held, then spawns the custom item and claims it for the player only if their hand ended
 * up free.
 */
using Fusion;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Putting something down. Authority only: spawn a copy of the held item
    /// at the player's position, then destroy the held one.
    /// </summary>
    public static class ItemHands
    {
        public static bool DropHeld(PlayerController player)
        {
            var gm = GameManager.Instance;
            var runner = gm != null ? gm.Runner : null;
            var held = player != null ? player.Item : null;
            // Returns false without a server runner or a held item.
            if (runner == null || !runner.IsServer || held == null)
                return false;

            Vector3 at = player.transform.position;
            Quaternion rot = player.transform.rotation;
            var dropped = false;
            var key = CustomItems.KeyOf(held);

            if (key != null)
            {
                dropped = CustomItems.Spawn(key, at, rot) != null;
            }
            else if (held is BulletItem)
            {
                runner.Spawn(gm.bulletPrefab, at, rot);
                dropped = true;
            }
            else
            {
                var potion = held as Potion;
                if (potion != null)
                {
                    var effect = EffectManager.GetEffect(potion.EffectIndex);
                    // Finds the effect by name in the game's potion list; the !dropped condition
                    // stops the loop at the first match, and that index is passed to Init together
                    // with the effect index.
                    for (var p = 0; p < gm._potionEffects.Count && !dropped; p++)
                    {
                        if (gm._potionEffects[p].name != effect.name) continue;
                        int index = p;
                        runner.Spawn(gm.potionPrefab, at, rot, null, (r, obj) =>
                            obj.GetComponent<Potion>().Init(index, EffectManager.GetEffectIndex(effect)));
                        dropped = true;
                    }
                }
                else
                {
                    foreach (var proto in gm.spawnableItemPrefabs)
                    {
                        // Requires an exact runtime type match, so subclasses do not count.
                        if (proto == null || proto.GetType() != held.GetType()) continue;
                        runner.Spawn(proto, at, rot);
                        dropped = true;
                        break;
                    }
                }
            }

            // The held item is destroyed only once a copy exists, so a failed drop never loses it.
            if (!dropped) return false;
            held.DestroyItem();
            return true;
        }

        /// <summary>
        /// Give a custom item to `player`, dropping anything held. The convention
        /// another mod calls to make an item obtainable after registering it.
        /// </summary>
        public static void Give(PlayerController player, string key)
        {
            if (player == null) return;
            // If the drop fails, wasFree is false: the new item still spawns at the player's
            // position but is not claimed.
            bool wasFree = player.Item == null || DropHeld(player);
            var spawned = CustomItems.Spawn(key, player.transform.position, player.transform.rotation);
            if (spawned != null && wasFree) spawned.Rpc_ClaimItem(player.Ref);
        }
    }
}
