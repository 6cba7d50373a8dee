using Fusion;
using UnityEngine;

namespace LycansMods.Shared;

/// <summary>
/// Gestes « droits dans les mains » des objets du pack : lâcher ce qu'on tient pour
/// poser ou donner un objet.
///
/// Seul l'hôte spawn un objet réseau, et il détruit l'objet tenu qu'il remplace.
/// </summary>
public static class ItemHands
{
    /// <summary>
    /// Lâche l'objet que le joueur tient (l'objet détruit se resynchronise seul sur son
    /// écran). Hôte seulement.
    /// </summary>
    public static bool DropHeld(PlayerController player)
    {
        // Only the host spawns network objects, so a client call or an empty hand returns false
        // and nothing is destroyed.
        GameManager game = GameManager.Instance;
        NetworkRunner runner = game != null ? game.Runner : null;
        Item held = player != null ? player.Item : null;

        if (runner == null || !runner.IsServer || held == null)
        {
            return false;
        }

        Vector3 position = player.transform.position;
        Quaternion rotation = player.transform.rotation;
        bool spawned = false;

        // Objets du pack et objets de catalogue : la clé sert de garde et de fiche.
        string key = CustomItems.KeyOf(held);
        // A non-null key means the held item is a pack or catalogue item, so it is re-spawned
        // through the same catalogue entry.
        if (key != null)
        {
            spawned = CustomItems.Spawn(key, position, rotation) != null;
        }
        else if (held is BulletItem)
        {
            runner.Spawn(game.bulletPrefab, position, rotation);
            spawned = true;
        }
        else if (held is Potion heldPotion)
        {
            Effect effect = EffectManager.GetEffect(heldPotion.EffectIndex);
            // The loop stops at the first effect whose name matches; if no name matches, nothing
            // spawns and the held item stays.
            for (int effectIndex = 0; effectIndex < game._potionEffects.Count && !spawned; effectIndex++)
            {
                if (game._potionEffects[effectIndex].name != effect.name) continue;

                // Copy the loop index so the spawn callback initialises the potion with the
                // matched slot.
                int localIndex = effectIndex;
                runner.Spawn(game.potionPrefab, position, rotation, null, (_, networkObject) =>
                {
                    networkObject.GetComponent<Potion>().Init(localIndex, EffectManager.GetEffectIndex(effect));
                });
                spawned = true;
            }
        }
        else
        {
            // Autres objets communs : le prefab de même type.
            foreach (Item prefab in game.spawnableItemPrefabs)
            {
                // Exact type match, so a subclass never picks its base item's prefab.
                if (prefab == null || prefab.GetType() != held.GetType()) continue;
                runner.Spawn(prefab, position, rotation);
                spawned = true;
                break;
            }
        }

        // The held item is destroyed only after a replacement exists, so a failed drop never loses
        // it.
        if (!spawned)
        {
            return false;
        }

        held.DestroyItem();
        return true;
    }

    /// <summary>
    /// Donne un objet du pack au joueur : lâche d'abord l'objet tenu, puis réclame
    /// l'objet posé à ses pieds.
    /// </summary>
    public static void Give(PlayerController player, string key)
    {
        if (player == null) return;

        // If the drop fails, the new item still spawns at the player's feet but is not claimed, so
        // nothing overwrites the held item.
        bool heldFree = player.Item == null || DropHeld(player);

        Item item = CustomItems.Spawn(key, player.transform.position, player.transform.rotation);
        if (item != null && heldFree)
        {
            item.Rpc_ClaimItem(player.Ref);
        }
    }
}
