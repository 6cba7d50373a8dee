// Stand-in for the game's GameManager, its world part: the items hidden on the map, the loot, and the
// alchemist's potions (the effects of the round, one potion slot each).
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

public partial class GameManager
{
    public Potion potionPrefab;
    public BulletItem bulletPrefab;

    /// <summary>The items that may be hidden on the map.</summary>
    public Item[] spawnableItemPrefabs = new Item[0];

    /// <summary>The effects of the round's potions; a potion's slot is its index here.</summary>
    public List<Effect> _potionEffects = new List<Effect>();

    /// <summary>How many items the round hides (five per point) (networked setting).</summary>
    public int ItemsSpawnRate { get; set; } = 2;

    /// <summary>How many potion effects a round has (networked setting).</summary>
    public int PotionsCount { get; set; } = 3;

    /// <summary>Hides the round's items on free spots of the map; bullets too when there are hunters.</summary>
    public void SpawnRandomItems() => On.GameManager.Run_SpawnRandomItems(this, self => self.SpawnRandomItemsCore());

    private void SpawnRandomItemsCore()
    {
        if (Runner == null || !HasStateAuthority) return;
        if (HuntersCount > 0)
            for (int i = 0; i < ItemsSpawnRate * 3; i++) SpawnOnFreeSpot(bulletPrefab);
        if (spawnableItemPrefabs == null || spawnableItemPrefabs.Length == 0) return;
        for (int i = 0; i < ItemsSpawnRate * 5; i++)
            SpawnOnFreeSpot(spawnableItemPrefabs[UnityEngine.Random.Range(0, spawnableItemPrefabs.Length)]);
    }

    private void SpawnOnFreeSpot(Item prefab)
    {
        if (prefab == null) return;
        ItemSpawner spawner = GetAndLockRandomItemSpawn();
        if (spawner != null) Runner.Spawn(prefab, spawner.transform.position, spawner.transform.rotation);
    }

    /// <summary>A free item spot of the current map, locked for the item about to appear there; null when none is left.</summary>
    public ItemSpawner GetAndLockRandomItemSpawn()
    {
        List<ItemSpawner> free = FindObjectsOfType<ItemSpawner>().Where(s => !s.Locked && s.MapID == MapID).ToList();
        if (free.Count == 0) return null;
        ItemSpawner spawner = free[UnityEngine.Random.Range(0, free.Count)];
        spawner.Locked = true;
        return spawner;
    }

    /// <summary>Removes the items still lying on the map and frees every item spot.</summary>
    public void ClearSpawnedItems()
    {
        if (Runner != null && HasStateAuthority)
            foreach (Item item in FindObjectsOfType<Item>())
                if (item.Owner == PlayerRef.None && item.Object != null) Runner.Despawn(item.Object);
        foreach (ItemSpawner spawner in FindObjectsOfType<ItemSpawner>(true)) spawner.Locked = false;
    }

    /// <summary>Puts the current map's loot back; with reset, the loot of the other maps goes.</summary>
    public void UpdateLoot(bool reset) => On.GameManager.Run_UpdateLoot(this, reset, (self, a0) => self.UpdateLootCore(a0));

    private void UpdateLootCore(bool reset)
    {
        if (Object != null && !HasStateAuthority) return;
        foreach (Loot loot in FindObjectsOfType<Loot>(true))
        {
            if (loot.GetMapID() == MapID) loot.Available = true;
            else if (reset) loot.Available = false;
        }
    }

    /// <summary>Draws the round's potion effects anew.</summary>
    public void UpdatePotions() => GenerateEffects();

    /// <summary>
    /// Draws PotionsCount effects: one positive and one negative when the table has them, the rest at
    /// random; then the alchemists get their potions and everyone is told the round's effects.
    /// </summary>
    public void GenerateEffects() => On.GameManager.Run_GenerateEffects(this, self => self.GenerateEffectsCore());

    private void GenerateEffectsCore()
    {
        _potionEffects.Clear();
        IEnumerable<Effect> table = EffectManager.GetEffects();
        if (table == null) return;
        List<Effect> left = table.Where(e => e != null).ToList();
        int limit = Math.Max(0, PotionsCount);
        var chosen = new List<Effect>();
        foreach (Effect.EffectType type in new[] { Effect.EffectType.Positive, Effect.EffectType.Negative })
        {
            Effect first = left.FirstOrDefault(e => e.GetEffectType() == type);
            if (first == null || chosen.Count >= limit) continue;
            chosen.Add(first);
            left.Remove(first);
        }
        chosen.AddRange(Helpers.Collections.CollectionsUtil.Grab(left, limit - chosen.Count));
        _potionEffects.AddRange(chosen.OrderBy(_ => UnityEngine.Random.value));
        GiveAlchemistPotions();
        if (Runner != null) Rpc_AlchemistEffects(Runner, _potionEffects.Select(EffectManager.GetEffectIndex).ToArray());
    }

    /// <summary>Each living alchemist with empty hands gets a potion of one of the round's positive effects.</summary>
    public void GiveAlchemistPotions() => On.GameManager.Run_GiveAlchemistPotions(this, self => self.GiveAlchemistPotionsCore());

    private void GiveAlchemistPotionsCore()
    {
        if (Runner == null || !HasStateAuthority || potionPrefab == null) return;
        List<int> positives = Enumerable.Range(0, _potionEffects.Count)
            .Where(i => _potionEffects[i] != null && _potionEffects[i].GetEffectType() == Effect.EffectType.Positive).ToList();
        if (positives.Count == 0) return;
        foreach (PlayerController player in FindObjectsOfType<PlayerController>())
        {
            if (player.IsDead || player.Role != PlayerController.PlayerRole.Alchemist || player.Item != null) continue;
            int slot = positives[UnityEngine.Random.Range(0, positives.Count)];
            int effectIndex = EffectManager.GetEffectIndex(_potionEffects[slot]);
            Potion potion = Runner.Spawn(potionPrefab, player.transform.position, Quaternion.identity, null,
                (runner, obj) => obj.GetComponent<Potion>().Init(slot, effectIndex));
            potion.Rpc_ClaimItem(player.Ref);
        }
    }

    /// <summary>Tells everyone the round's potion effects (table indices); the alchemist sees them.</summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    public static void Rpc_AlchemistEffects(NetworkRunner runner, int[] effectIds)
        => On.GameManager.Run_Rpc_AlchemistEffects(runner, effectIds, (a0, a1) => Rpc_AlchemistEffectsCore(a0, a1));

    private static void Rpc_AlchemistEffectsCore(NetworkRunner runner, int[] effectIds)
    {
        PlayerController local = PlayerController.Local;
        if (Instance == null || Instance.gameUI == null || local == null || local.Role != PlayerController.PlayerRole.Alchemist) return;
        var keys = new List<string>();
        foreach (int id in effectIds)
        {
            Effect effect = id >= 0 && EffectManager._instance != null && id < EffectManager._instance.effects.Length ? EffectManager.GetEffect(id) : null;
            if (effect != null) keys.Add(effect.GetTranslateKey());
        }
        Instance.gameUI.UpdateAlchemistEffects(keys);
        Instance.gameUI.ShowAlchemistEffects(true);
    }
}
