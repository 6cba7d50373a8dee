// Stand-in only (no such code in the game): what the game's scene holds, built for the stand-in session —
// the world managers (sounds, effects, colours), the item prefabs the game spawns, and a small map (loot,
// item spots, start spots, doors, ladders, portals, lanterns, a car park). Nothing is drawn: placeholder meshes only.
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.Audio;

public static partial class LycansGame
{
    /// <summary>Builds the world of the session: called once the GameManager exists, before it spawns.</summary>
    public static void StartWorld()
    {
        new GameObject("AudioManager", typeof(AudioManager));
        new GameObject("EffectManager", typeof(EffectManager));
        new GameObject("ColorManager", typeof(ColorManager));
        GameManager game = Object.FindObjectOfType<GameManager>();
        if (game == null) return;
        BuildPrefabs(game);
        BuildMap(game.MapID);
        BuildScenery();
    }

    private static void BuildPrefabs(GameManager game)
    {
        var smoke = Prefab<Smoke>("Smoke");
        smoke.GetComponent<Collider>().isTrigger = true; // a cloud: players and rays go through it
        var trap = Prefab<Trap>("Trap");
        trap.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        SmokeItem smokeItem = ItemPrefab<SmokeItem>("SmokeItem");
        smokeItem.smokePrefab = smoke.GetComponent<NetworkObject>();
        TrapItem trapItem = ItemPrefab<TrapItem>("TrapItem");
        trapItem.trapPrefab = trap;
        SpyglassItem spyglass = ItemPrefab<SpyglassItem>("SpyglassItem");
        spyglass.initialQuantity = int.MaxValue;
        spyglass.destroyWhenEmpty = false;
        game.spawnableItemPrefabs = new Item[]
        {
            smokeItem, trapItem, spyglass, ItemPrefab<KeyItem>("KeyItem"), ItemPrefab<LockItem>("LockItem"),
        };
        game.bulletPrefab = ItemPrefab<BulletItem>("BulletItem");
        game.potionPrefab = ItemPrefab<Potion>("Potion");
    }

    /// <summary>An inactive network prefab carrying T, kept across scenes.</summary>
    private static T Prefab<T>(string name) where T : NetworkBehaviour
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.SetActive(false);
        go.AddComponent<NetworkObject>();
        T behaviour = go.AddComponent<T>();
        Object.DontDestroyOnLoad(go);
        return behaviour;
    }

    private static T ItemPrefab<T>(string name) where T : Item
    {
        T item = Prefab<T>(name);
        item.itemCollider = item.GetComponent<Collider>();
        item.meshRenderers = item.GetComponentsInChildren<MeshRenderer>(true);
        item.sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        return item;
    }

    /// <summary>A small map: everything on a 60 m square around the origin.</summary>
    private static void BuildMap(int mapId)
    {
        var map = new GameObject("Map " + mapId);
        for (int i = 0; i < 12; i++)
        {
            GameObject go = Place(map, PrimitiveType.Sphere, "Loot " + (i + 1), Spot(i, 12, 20f));
            MeshCollider collider = go.AddComponent<MeshCollider>();
            collider.sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            Loot loot = go.AddComponent<Loot>();
            loot._meshCollider = collider;
            loot.mapID = mapId;
            loot.rarity = i % 4;
            Runner.Attach(go);
        }
        for (int i = 0; i < 10; i++)
            Place(map, null, "ItemSpawner " + (i + 1), Spot(i, 10, 14f)).AddComponent<ItemSpawner>().MapID = mapId;
        for (int i = 0; i < 8; i++)
            Place(map, null, "Teleporter " + (i + 1), Spot(i, 8, 6f)).AddComponent<Teleporter>().MapID = mapId;
        for (int i = 0; i < 4; i++)
        {
            GameObject door = Place(map, PrimitiveType.Cube, "Door " + (i + 1), Spot(i, 4, 25f));
            door.AddComponent<Door>();
            Runner.Attach(door);
        }
        for (int i = 0; i < 2; i++)
        {
            GameObject ladder = Place(map, PrimitiveType.Cube, "Ladder " + (i + 1), Spot(i, 2, 28f) + Vector3.right * 3f);
            ladder.AddComponent<Ladder>();
            Runner.Attach(ladder);
        }
        for (int i = 0; i < 2; i++)
        {
            GameObject arch = Place(map, PrimitiveType.Cube, "Portal " + (i + 1), Spot(i, 2, 30f));
            arch.GetComponent<Collider>().isTrigger = true;
            // The stone arch itself (solid, 3 m wide, 4 m high, facing the map's centre) around the portal's trigger.
            GameObject stone = Place(arch, PrimitiveType.Cube, "Arch", arch.transform.position + Vector3.up * 2f);
            stone.transform.localScale = new Vector3(0.5f, 4f, 3f);
            var effects = new GameObject("PortalEffects");
            effects.transform.SetParent(arch.transform, false);
            effects.AddComponent<Light>();
            arch.AddComponent<Portal>().portalEffects = effects;
            Runner.Attach(arch);
        }
        var lanterns = new List<Lantern>();
        var on = new Material(Shader.Find("Standard")) { name = "LanternOn" };
        var off = new Material(Shader.Find("Standard")) { name = "LanternOff" };
        for (int i = 0; i < 6; i++)
        {
            GameObject go = Place(map, PrimitiveType.Cylinder, "Lantern " + (i + 1), Spot(i, 6, 10f));
            var glow = new GameObject("Light");
            glow.transform.SetParent(go.transform, false);
            glow.AddComponent<Light>();
            glow.AddComponent<CustomLight>();
            // The first lantern's decorative lamps (plain lights, no CustomLight): one on it, one 2.5 m off.
            if (i == 0)
            {
                Place(go, null, "Lamp", go.transform.position + Vector3.up).AddComponent<Light>();
                Place(map, null, "Lamp near", go.transform.position + Vector3.forward * 2.5f).AddComponent<Light>();
            }
            Lantern lantern = go.AddComponent<Lantern>();
            lantern._meshRenderer = go.GetComponent<MeshRenderer>();
            lantern._onMaterial = on;
            lantern._offMaterial = off;
            lantern.Switch(false);
            lanterns.Add(lantern);
        }
        LightingManager lighting = Object.FindObjectOfType<LightingManager>();
        if (lighting != null) lighting._lanterns = lanterns.ToArray();
        // Map 1's car park, out of the village: flat ground 60 m square at 22.28 m, with the Demon Car's
        // built-in spot (98.61, 22.28, 179.09) 20 m west of its middle.
        GameObject park = Place(map, null, "Car Park", new Vector3(118.61f, 22.28f, 179.09f));
        Place(park, PrimitiveType.Cube, "Ground", park.transform.position + Vector3.down * 0.5f).transform.localScale = new Vector3(60f, 1f, 60f);
    }

    private static GameObject Place(GameObject parent, PrimitiveType? shape, string name, Vector3 position)
    {
        GameObject go = shape.HasValue ? GameObject.CreatePrimitive(shape.Value) : new GameObject();
        go.name = name;
        go.transform.SetParent(parent.transform, false);
        go.transform.position = position;
        return go;
    }

    /// <summary>The i-th of count spots on a circle of the given radius.</summary>
    private static Vector3 Spot(int i, int count, float radius)
    {
        float angle = i * Mathf.PI * 2f / count;
        return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
    }
}
