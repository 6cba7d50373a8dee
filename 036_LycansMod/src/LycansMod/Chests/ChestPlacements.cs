using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Chests;

/// <summary>Emplacement d'un coffre : position (au sol) et orientation (yaw) du coffre.</summary>
[Serializable]
internal sealed class ChestSpot
{
    public Vector3 position;
    public float yaw;

    public Quaternion Rotation => Quaternion.Euler(0f, yaw, 0f);
}

/// <summary>Les emplacements des coffres, lus dans <c>placements.json</c> du dossier Assets du mod
/// (<c>{ "chests": [ { "x": 1, "y": 0, "z": 2, "yaw": 90 } ] }</c>).</summary>
internal static class ChestPlacements
{
    private const string Relative = "Assets/chests/placements.json";

    public static List<ChestSpot> All = new List<ChestSpot>();

    public static void Load()
    {
        // Un fichier absent ou illisible ne laisse aucun emplacement, jamais les anciens.
        All = new List<ChestSpot>();
        string path = ModFiles.Resolve(Relative);
        try
        {
            if (path != null) All = Parse(File.ReadAllText(path));
        }
        catch (Exception e) { Log.Error($"[Chests] Lecture de {path} impossible : {e.Message}"); }
        Log.Info($"[Chests] {All.Count} emplacement(s) de coffre chargé(s).");
    }

    // Lecteur minimal (une entrée par objet) : x et z obligatoires, y et yaw à 0 par défaut.
    private static List<ChestSpot> Parse(string json)
    {
        var list = new List<ChestSpot>();
        foreach (Match m in Regex.Matches(json, "\\{[^{}\\[\\]]*\\}"))
        {
            var kv = new Dictionary<string, float>();
            foreach (Match p in Regex.Matches(m.Value, "\"(\\w+)\"\\s*:\\s*(-?[0-9.eE+-]+)"))
                kv[p.Groups[1].Value] = float.Parse(p.Groups[2].Value, CultureInfo.InvariantCulture);
            if (!kv.ContainsKey("x") || !kv.ContainsKey("z")) continue;
            list.Add(new ChestSpot
            {
                position = new Vector3(kv["x"], kv.TryGetValue("y", out float y) ? y : 0f, kv["z"]),
                yaw = kv.TryGetValue("yaw", out float yaw) ? yaw : 0f,
            });
        }
        return list;
    }
}

/// <summary>Marque le modèle d'un coffre : son indice dans les emplacements (et dans l'état synchronisé).</summary>
internal sealed class ChestTag : MonoBehaviour
{
    public int Index;
}
