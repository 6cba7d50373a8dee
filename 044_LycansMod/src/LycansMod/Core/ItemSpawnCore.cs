/*
 * Replaces GameManager.SpawnRandomItems without calling orig. It builds the data dictionary and
 * lets CustomItemsCore add spawn callbacks to data["custom"]. It then runs the before-hook, which
 * may cancel everything. Otherwise it draws uniformly from the prefab list and the mod callbacks
 * taken together. Bullets come first when hunters exist and data["bullets"] is true, and battle
 * royale adds more at the end. Every spawn takes a spawner from GetAndLockRandomItemSpawn; a null
 * result only skips that slot.
 */
using System.Collections.Generic;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Core
{
    /// <summary>
    /// Objets cachés : logique d'apparition, branchable par les mods
    /// (HookPipeline). Avant le tirage, les mods peuvent ajouter leurs
    /// objets au tirage ou annuler l'apparition.
    /// Aucun objet n'est défini ici : ce sont les mods qui branchent les leurs.
    /// </summary>
    internal static class ItemSpawnCore
    {
        public static void Install()
        {
            On.GameManager.SpawnRandomItems += (orig, self) =>
            {
                IDictionary<string, object> data = ItemSpawnRules.NewData(self);

                // Les objets des mods rejoignent le tirage.
                CustomItemsCore.AddToSpawnPool(
                    (Dictionary<string, System.Action<Vector3, Quaternion>>)
                        data["custom"]);

                // Les mods peuvent annuler l'apparition.
                if (HookPipeline.RunBefore("GameManager.SpawnRandomItems", data))
                {
                    return;
                }

                // Read after the before-hook, so mods may have edited the list. The casts here and
                // below throw if a key holds another type.
                List<Item> prefabs = (List<Item>)data["prefabs"];

                // Objets cachés des mods : tirés au hasard avec les autres.
                var modPool = new List<System.Action<Vector3, Quaternion>>(
                    ((Dictionary<string, System.Action<Vector3, Quaternion>>)
                        data["custom"]).Values);

                bool bullets = (bool)data["bullets"];
                if (GameManager.Instance.HuntersCount > 0 && bullets)
                {
                    // Three bullet attempts per unit of ItemsSpawnRate; a rate of 2 makes 6
                    // attempts.
                    SpawnBullets(self, self.ItemsSpawnRate * 3);
                }

                // One index covers both pools. With 4 prefabs and 2 mod entries, total is 6; pick
                // 3 spawns prefabs[3] and pick 5 calls modPool[1].
                int total = prefabs.Count + modPool.Count;
                // ItemsSpawnRate × 5 attempts. A null spawner still uses up an attempt, and an
                // empty pool skips the loop.
                for (int i = 0; i < self.ItemsSpawnRate * 5 && total > 0; i++)
                {
                    ItemSpawner spawner = self.GetAndLockRandomItemSpawn();
                    if (spawner == null)
                    {
                        continue;
                    }

                    int pick = Random.Range(0, total);
                    Vector3 position = spawner.transform.position;
                    Quaternion rotation = spawner.transform.rotation;

                    if (pick < prefabs.Count)
                    {
                        self.Runner.Spawn(
                            prefabs[pick],
                            position,
                            rotation,
                            null,
                            null,
                            null,
                            true);
                    }
                    else
                    {
                        try
                        {
                            // The exception is caught so one failing mod item does not stop the
                            // remaining spawns.
                            modPool[pick - prefabs.Count](position, rotation);
                        }
                        catch (System.Exception ex)
                        {
                            Log.Error("[ItemSpawn] Objet de mod en erreur : " + ex);
                        }
                    }
                }

                // Battle royale : dix balles par joueur encore en vie.
                if (self.BattleRoyale)
                {
                    int alive = 0;
                    // Counts players that are non-null and not dead, after the random items are
                    // placed.
                    PlayerRegistry.ForEach(p =>
                    {
                        if (p != null && p.IsDead == false)
                        {
                            alive++;
                        }
                    });

                    SpawnBullets(self, alive * 10);
                }
            };
        }

        /// <summary>
        /// Spawne des balles sur des spawners libres.
        /// </summary>
        private static void SpawnBullets(GameManager game, int count)
        {
            // count is a number of attempts. A null spawner is skipped without retry, so fewer
            // bullets may appear.
            for (int i = 0; i < count; i++)
            {
                ItemSpawner spawner = game.GetAndLockRandomItemSpawn();
                if (spawner == null)
                {
                    continue;
                }

                game.Runner.Spawn(
                    game.bulletPrefab,
                    spawner.transform.position,
                    spawner.transform.rotation,
                    null,
                    null,
                    null,
                    true);
            }
        }
    }
}
