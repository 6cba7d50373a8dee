using Fusion;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Manipulation générique d'un objet dans la main, pour les items modulaires
    /// (autres qu'un Menuitem) : les poser (drop) puis en faire apparaître un nouveau à leur place.
    /// </summary>
    public static class ItemHands
    {
        /// <summary>
        /// Pose ce que le joueur tient : fait apparaître l'équivalent au sol (item modulaire via sa
        /// clé CustomItems, balle, potion recréée par son effet, sinon le prefab spawnable du même
        /// type), puis détruit l'original de la main.
        /// Serveur uniquement : retourne false côté client ou si rien n'a pu être posé.
        /// </summary>
        public static bool DropHeld(PlayerController player)
        {
            var gm = GameManager.Instance;
            NetworkRunner runner = gm != null ? gm.Runner : null;
            Item item = player != null ? player.Item : null;
            // Only the server spawns networked objects; a client, a missing runner or an empty
            // hand all give false without touching anything.
            if (runner == null || !runner.IsServer || item == null) return false; // serveur uniquement

            Vector3 pos = player.transform.position;
            Quaternion rot = player.transform.rotation;
            bool spawned = false;
            // A custom key takes priority over the type checks below, so a modular item derived
            // from BulletItem or Potion is still recreated by its own recipe.
            string customKey = CustomItems.KeyOf(item);
            if (customKey != null)
            {
                // item modulaire : pioché depuis la registry (key→type) et spawné par la recette
                spawned = CustomItems.Spawn(customKey, pos, rot) != null;
            }
            else if (item is BulletItem)
            {
                runner.Spawn(gm.bulletPrefab, pos, rot);
                spawned = true;
            }
            else if (item is Potion potion)
            {
                // une potion n'a pas d'« instance » au sol : on la recrée par son effet
                var effect = EffectManager.GetEffect(potion.EffectIndex);
                // The loop stops on the first effect whose name matches; if no name matches,
                // nothing is spawned and the held potion is kept.
                for (int i = 0; i < gm._potionEffects.Count && !spawned; i++)
                {
                    if (gm._potionEffects[i].name != effect.name) continue;
                    int localIndex = i;
                    // The init callback runs at spawn time, so the index is copied into a local
                    // that the lambda captures instead of the loop variable.
                    runner.Spawn(gm.potionPrefab, pos, rot, null, (_, no) =>
                        no.GetComponent<Potion>().Init(localIndex, EffectManager.GetEffectIndex(effect)));
                    spawned = true;
                }
            }
            else
            {
                // autres items : on clone le type via la liste des items spawnables du jeu
                foreach (Item prefab in gm.spawnableItemPrefabs)
                {
                    // The type must match exactly; a subclass of a spawnable prefab's type does
                    // not count as a match.
                    if (prefab == null || prefab.GetType() != item.GetType()) continue;
                    runner.Spawn(prefab, pos, rot);
                    spawned = true;
                    break;
                }
            }

            // The original is destroyed only after a replacement exists, so a failed drop never
            // loses the item.
            if (!spawned) return false;
            item.DestroyItem();
            return true;
        }

        /// <summary>
        /// Fait apparaître l'item modulaire identifié par `key` à la position du joueur, en posant
        /// d'abord ce qu'il tient s'il a déjà quelque chose (via DropHeld).
        /// </summary>
        public static void Give(PlayerController player, string key)
        {
            if (player == null) return;
            Item held = player.Item;
            // Le joueur ne reçoit le nouvel objet en main que si sa main a été libérée ;
            // sinon l'objet reste au sol.
            bool heldGone = held == null || DropHeld(player);
            Item spawned = CustomItems.Spawn(key, player.transform.position, player.transform.rotation);
            if (spawned != null && heldGone) spawned.Rpc_ClaimItem(player.Ref);
        }
    }
}
