/*
 * Loads and saves the barricade spots kept in a small JSON file. Load rebuilds the shared list All
 * from that file, Save writes All back in the same shape, and each Spot carries the opening's
 * base, facing and size. Plugin calls Load at start, publishes it as a reload action, and offers
 * the planks item only while All holds at least one spot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.Barricade
{
    /// <summary>Emplacement de barricade : position du bas de l'ouverture, orientation
    /// (yaw) du mur, largeur et hauteur de l'ouverture à bloquer.</summary>
    [Serializable]
    internal sealed class Spot
    {
        public Vector3 position;
        public float yaw;
        public float width = 1.2f;     // largeur de l'ouverture
        public float height = 2f;      // hauteur de l'ouverture

        public Spot Clone()
        {
            return new Spot { position = position, yaw = yaw, width = width, height = height };
        }

        public Quaternion Rotation => Quaternion.Euler(0f, yaw, 0f);
        /// <summary>
        /// Middle of the opening, half its height above the base: a base at y 0 with height 2 gives
        /// a centre at y 1.
        /// </summary>
        public Vector3 Center => position + Vector3.up * (height / 2f);
    }

    /// <summary>Charge/enregistre les emplacements dans <c>placements.json</c>
    /// du dossier Assets du mod.</summary>
    internal static class Spots
    {
        private const string Relative = "Assets/barricades/placements.json";

        public static List<Spot> All = new List<Spot>();

        public static string FilePath => ModFiles.Resolve(Relative)
                                         ?? Path.Combine(ModFiles.ModDirectory, Relative);

        public static void Load()
        {
            // The list is reset before reading, so a missing file or a read or parse error leaves
            // no spots rather than the previous ones.
            All = new List<Spot>();
            try
            {
                if (File.Exists(FilePath)) All = Parse(File.ReadAllText(FilePath));
            }
            catch (Exception e) { Log.Error($"[Barricade] Lecture de {FilePath} impossible : {e.Message}"); }
            Log.Info($"[Barricade] {All.Count} emplacement(s) chargé(s).");
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var sb = new StringBuilder("{\n  \"spots\": [\n");
            for (int i = 0; i < All.Count; i++)
            {
                var s = All[i];
                // Numbers go through F, so a yaw of 90.12345 is written as 90.123. Every entry but
                // the last gets a comma, which keeps the output readable by Parse.
                sb.Append($"    {{ \"x\": {F(s.position.x)}, \"y\": {F(s.position.y)}, \"z\": {F(s.position.z)}, " +
                          $"\"yaw\": {F(s.yaw)}, \"width\": {F(s.width)}, \"height\": {F(s.height)} }}" +
                          (i < All.Count - 1 ? ",\n" : "\n"));
            }
            sb.Append("  ]\n}\n");
            File.WriteAllText(FilePath, sb.ToString());
            Log.Info($"[Barricade] {All.Count} emplacement(s) enregistré(s) dans {FilePath}.");
        }

        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        // Lecteur minimal (une entrée par objet).
        private static List<Spot> Parse(string json)
        {
            var list = new List<Spot>();
            // The pattern matches only braces with no braces or brackets inside, so the outer
            // wrapper holding the array is skipped and each spot object is matched on its own.
            foreach (Match m in Regex.Matches(json, "\\{[^{}\\[\\]]*\\}"))
            {
                var kv = new Dictionary<string, float>();
                foreach (Match p in Regex.Matches(m.Value, "\"(\\w+)\"\\s*:\\s*(-?[0-9.eE+-]+)"))
                    kv[p.Groups[1].Value] = float.Parse(p.Groups[2].Value, CultureInfo.InvariantCulture);
                // Entries without x or z are dropped; y, yaw, width and height fall back to 0, 0,
                // 1.2 and 2.
                if (!kv.ContainsKey("x") || !kv.ContainsKey("z")) continue;
                list.Add(new Spot
                {
                    position = new Vector3(kv["x"], kv.TryGetValue("y", out float y) ? y : 0f, kv["z"]),
                    yaw = kv.TryGetValue("yaw", out float yaw) ? yaw : 0f,
                    width = kv.TryGetValue("width", out float w) ? w : 1.2f,
                    height = kv.TryGetValue("height", out float h) ? h : 2f,
                });
            }
            return list;
        }
    }
}
