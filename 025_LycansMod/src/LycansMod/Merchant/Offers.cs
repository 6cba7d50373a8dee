/*
 * Packs each market offer into one int: the thousands part picks a source (game item prefab,
 * potion effect, mod item or bullet) and the remainder is an index into that source, while -1
 * marks an empty slot. Pick builds and shuffles a pool of such codes, Describe turns a code into
 * an icon and texts for MarketMenu, and Give spawns the item for a player or hands it over. Mod
 * item indices are positions in the key list of CustomItems.Definitions(), rebuilt in all three
 * methods, so a code only means the same item while that order stays the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Merchant
{
    // What the market may offer. Codes mix the game's regular loot and the mod's own items.
    internal static class Offers
    {
        private const int Game = 1_000;       // index into GameManager.spawnableItemPrefabs
        private const int Potion = 2_000;     // index into GameManager._potionEffects
        private const int Mod = 3_000;        // index into the custom items of the catalogue
        private const int Bullet = 4_000;     // a single bullet

        /// <summary>
        /// Localised labels keyed by item class name, French first and then English. Classes not
        /// listed here show their raw type name.
        /// </summary>
        private static readonly Dictionary<string, string[]> GameNames = new Dictionary<string, string[]>
        {
            { "KeyItem", new[] { "Clé", "Key" } },
            { "LockItem", new[] { "Cadenas", "Padlock" } },
            { "SmokeItem", new[] { "Fumigène", "Smoke bomb" } },
            { "SpyglassItem", new[] { "Longue-vue", "Spyglass" } },
            { "TrapItem", new[] { "Piège", "Trap" } },
            { "BulletItem", new[] { "Balle", "Bullet" } },
        };

        // Distinct offers, padded with -1 when the pool runs short.
        public static int[] Pick(int count, bool withBullet)
        {
            GameManager g = GameManager.Instance;
            List<int> pool = new List<int>();
            HashSet<string> seen = new HashSet<string>();
            // Keeps one offer per item class: seen drops any later prefab whose type name is
            // already listed, and bullets are left out for the separate Bullet code.
            for (int i = 0; i < g.spawnableItemPrefabs.Length; i++)
            {
                Item prefab = g.spawnableItemPrefabs[i];
                if (prefab == null || prefab is BulletItem || !seen.Add(prefab.GetType().Name))
                    continue;
                pool.Add(Game + i);
            }
            // The pool gets at most one potion, with its effect picked at random.
            if (g._potionEffects != null && g._potionEffects.Count > 0)
                pool.Add(Potion + UnityEngine.Random.Range(0, g._potionEffects.Count));

            List<string> custom = CustomItems.Definitions().Keys.ToList();
            // The fourth element of each definition is called as a Func<bool>, and only items for
            // which it returns true join the pool.
            for (int i = 0; i < custom.Count; i++)
                if (((Func<bool>)CustomItems.Definitions()[custom[i]][3])())
                    pool.Add(Mod + i);

            // Fisher-Yates shuffle. Random.Range with ints excludes its upper bound, so j runs
            // from 0 to i.
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int swap = pool[i]; pool[i] = pool[j]; pool[j] = swap;
            }

            // A single bullet takes the place of one regular offer when asked for.
            if (withBullet && count > 0 && g.bulletPrefab != null)
                pool.Insert(UnityEngine.Random.Range(0, Mathf.Min(count, pool.Count + 1)), Bullet);

            // Only the first count codes of the pool are kept. The bullet's insert position is
            // below count, so it lands in a shown slot and pushes the last regular offer out.
            // Missing slots become -1, so count 3 with a pool of two gives [a, b, -1].
            int[] result = new int[count];
            for (int i = 0; i < count; i++)
                result[i] = i < pool.Count ? pool[i] : -1;
            return result;
        }

        public static void Describe(int code, out Sprite? icon, out string name, out string kind)
        {
            icon = null;
            name = "?";
            kind = "";
            GameManager g = GameManager.Instance;
            if (code < 0 || g == null)
                return;
            // Integer division splits the code: 2003 gives group 2000 (Potion) and index 3.
            int index = code % Game;
            switch (code / Game * Game)
            {
                case Game:
                    // An out-of-range index keeps the "?" name and no icon, but the kind is still
                    // set.
                    if (index < g.spawnableItemPrefabs.Length && g.spawnableItemPrefabs[index] != null)
                    {
                        Item prefab = g.spawnableItemPrefabs[index];
                        icon = prefab.sprite;
                        name = GameNames.TryGetValue(prefab.GetType().Name, out string[]? n) ? Translations.Text(n[0], n[1]) : prefab.GetType().Name;
                    }
                    kind = Translations.Text("Objet", "Item");
                    break;

                case Potion:
                    // For potions the index is the position in _potionEffects, which also picks
                    // the sprite.
                    icon = EffectManager.GetPotionSprite(index);
                    name = Translations.Text("Potion mystère", "Mystery potion");
                    kind = Translations.Text("Potion", "Potion");
                    break;

                case Mod:
                    List<string> custom = CustomItems.Definitions().Keys.ToList();
                    if (index < custom.Count)
                    {
                        icon = CustomItems.IconOf(custom[index]);
                        name = CustomItems.NameOf(custom[index]);
                    }
                    kind = Translations.Text("Objet rare", "Rare item");
                    break;

                case Bullet:
                    icon = g.bulletPrefab != null ? g.bulletPrefab.sprite : null;
                    name = Translations.Text("Balle", "Bullet");
                    kind = Translations.Text("Pour le chasseur", "For the hunter");
                    break;
            }
        }

        public static void Give(PlayerController player, int code)
        {
            GameManager g = GameManager.Instance;
            Fusion.NetworkRunner runner = g.Runner;
            int index = code % Game;
            Vector3 pos = player.transform.position;
            Quaternion rot = player.transform.rotation;

            // Mod items are handed over by ItemHands.Give and skip the drop-and-spawn path below.
            if (code / Game * Game == Mod)
            {
                // Custom items go through the shared hand helper.
                List<string> custom = CustomItems.Definitions().Keys.ToList();
                if (index < custom.Count)
                    LycansMods.Shared.ItemHands.Give(player, custom[index]);
                return;
            }

            // Already holding something : make room first.
            if (player.Item != null && !LycansMods.Shared.ItemHands.DropHeld(player))
                return;

            Item? item = null;
            // A code of -1, or one from an unknown group, matches no branch, so nothing is
            // spawned.
            if (code == Bullet && g.bulletPrefab != null)
                item = runner.Spawn(g.bulletPrefab, pos, rot);
            else if (code / Game * Game == Game && index < g.spawnableItemPrefabs.Length)
                item = runner.Spawn(g.spawnableItemPrefabs[index], pos, rot);
            else if (code / Game * Game == Potion && index < g._potionEffects.Count)
            {
                Effect effect = g._potionEffects[index];
                // onBeforeSpawned sets the potion's effect before the network object is spawned,
                // so the potion appears already configured.
                item = runner.Spawn(g.potionPrefab, pos, rot,
                    onBeforeSpawned: (_, no) => no.GetComponent<Potion>().Init(index, EffectManager.GetEffectIndex(effect)));
            }

            // The buyer claims each spawned item through an RPC that carries the player's Ref.
            if (item != null)
                item.Rpc_ClaimItem(player.Ref);
        }
    }
}
