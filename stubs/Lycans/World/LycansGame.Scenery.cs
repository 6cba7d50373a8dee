// Stand-in only (no such code in the game): the outdoor part of the game's map scene that world mods read — the
// sun and the moonlight the LightingManager drives, its post-processing volume, a terrain painted with one ground
// layer and one grass, a few trees and rocks, two campfires, a well. Nothing is drawn: placeholders only.
using UnityEngine;
using UnityEngine.Rendering;

public static partial class LycansGame
{
    private static void BuildScenery()
    {
        var map = new GameObject("Scenery");
        LightingManager lighting = Object.FindObjectOfType<LightingManager>();
        if (lighting != null)
        {
            lighting.directionalLight = SceneLight("Directional Light", 1f);
            lighting.nightLight = SceneLight("Night Light", 0.3f);
            lighting.volume = new GameObject("Global Volume").AddComponent<Volume>();
        }
        var data = new TerrainData { size = new Vector3(60f, 10f, 60f) };
        data.terrainLayers = new[] { new TerrainLayer { name = "Ground" } };
        data.detailPrototypes = new[] { new DetailPrototype() };
        GameObject terrain = Place(map, null, "Terrain", new Vector3(-30f, 0f, -30f));
        terrain.AddComponent<Terrain>().terrainData = data;
        terrain.AddComponent<TerrainCollider>().terrainData = data;
        for (int i = 0; i < 3; i++)
        {
            Place(map, PrimitiveType.Cylinder, "Tree " + (i + 1), Spot(i, 3, 22f));
            Place(map, PrimitiveType.Cube, "Rock " + (i + 1), Spot(i, 3, 16f) + Vector3.forward * 2f);
        }
        // Two campfires: their flames and smoke are particle systems under the fire's object.
        for (int i = 0; i < 2; i++)
        {
            GameObject fire = Place(map, null, "Campfire " + (i + 1), Spot(i, 2, 18f));
            foreach (string part in new[] { "Flames", "Smoke" }) Place(fire, null, part, fire.transform.position).AddComponent<ParticleSystem>();
        }
        // A well (the game's villages have one): a ring of stone around its shaft, 1.5 m across and 1 m high.
        GameObject well = Place(map, null, "Well", new Vector3(0f, 0f, -12f));
        for (int i = 0; i < 4; i++)
        {
            Vector3 side = Quaternion.Euler(0f, 90f * i, 0f) * Vector3.forward;
            GameObject curb = Place(well, PrimitiveType.Cube, "Curb " + (i + 1), well.transform.position + side * 0.625f + Vector3.up * 0.5f);
            curb.transform.rotation = Quaternion.LookRotation(side);
            curb.transform.localScale = new Vector3(1.5f, 1f, 0.25f);
        }
    }

    private static Light SceneLight(string name, float intensity)
    {
        Light light = new GameObject(name).AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = intensity;
        return light;
    }
}
