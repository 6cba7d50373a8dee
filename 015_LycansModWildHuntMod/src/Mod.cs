/*
 * Keeps a per-map list of pontoon placements (map id, x, y, z, angle) from two built-in entries
 * plus ones recorded in a config text file, minus any listed in a second "removed" file. Load must
 * run first to fill the in-memory Recorded and Removed lists from those files. RecordHere appends
 * the local player's position and view yaw, and RemoveNearest deletes the closest placement within
 * 15 m. For returns what remains on a map as Vector4 values, with the angle in w.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using LycansMods.Shared;
using UnityEngine;
namespace LycansMod.WildHuntMod {
    public static class MyPluginInfo {
        public const string PLUGIN_GUID = "LycansMod.WildHunt"; public const string PLUGIN_NAME = "LycansMod.WildHunt"; public const string PLUGIN_VERSION = "1.0.0";
    }
    /// <summary>Les pontons supplémentaires se notent à la volée
    /// (ligne « map;x;y;z;angle » dans BepInEx/config/lycans.wild-hunt.pontoons.txt).</summary>
    internal static class Pontoons {
        // les pontons intégrés (map, x, y, z, angle)
        static readonly float[][] Builtin = { new float[]{1,87.82f,21.76f,182.86f,86},new float[]{1,138.58f,22.05f,207.18f,42} };
        /// <summary>
        /// Entries read from the pontoons file that do not duplicate a built-in, plus ones added
        /// this session.
        /// </summary>
        static readonly List<float[]> Recorded = new List<float[]>();
        /// <summary>
        /// Entries from the removed file. They hide any built-in or recorded entry within 1 m on
        /// the same map.
        /// </summary>
        static readonly List<float[]> Removed = new List<float[]>();
        public static void Load() {
            Recorded.Clear(); Removed.Clear();
            // Lines lying within 1 m of a built-in on the same map are dropped, so a built-in is
            // never listed twice.
            foreach (var v in Read(FilePath)) if (!Known(v)) Recorded.Add(v);
            Removed.AddRange(Read(RemovedPath));
            Log.Info("[WildHunt] " + Recorded.Count + " ponton(s) noté(s) chargé(s), " + Removed.Count + " retiré(s).");
        }
        static string FilePath { get { return Path.Combine(Paths.ConfigPath, "lycans.wild-hunt.pontoons.txt"); } }
        static string RemovedPath { get { return Path.Combine(Paths.ConfigPath, "lycans.wild-hunt.pontoons-removed.txt"); } }
        /// <summary>
        /// A missing file gives an empty list. Lines with fewer than five ';' fields, or any field
        /// that fails to parse, are skipped, and extra fields are ignored. The invariant culture
        /// means '.' is the decimal separator.
        /// </summary>
        static List<float[]> Read(string path) {
            var list = new List<float[]>();
            if (!File.Exists(path)) return list;
            foreach (var line in File.ReadAllLines(path)) {
                var p = line.Split(';');
                if (p.Length < 5) continue;
                var v = new float[5]; bool ok = true;
                for (int i = 0; i < 5; i++) ok &= float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
                if (ok) list.Add(v);
            }
            return list;
        }
        static string Line(float[] v) {
            // The map id is truncated to an int, x, y and z keep two decimals and the angle is
            // rounded to whole degrees, e.g. {1,87.82,21.76,182.86,86} gives
            // "1;87.82;21.76;182.86;86".
            return string.Format(CultureInfo.InvariantCulture, "{0};{1:0.00};{2:0.00};{3:0.00};{4:0}", (int)v[0], v[1], v[2], v[3], v[4]);
        }
        // Pontons retirés : retirer un intégré le recopie dans le fichier des retirés.
        static bool Same(float[] a, float[] b) { return (int)a[0] == (int)b[0] && (new Vector3(a[1]-b[1], a[2]-b[2], a[3]-b[3])).sqrMagnitude < 1f; }
        // Retire le ponton le plus proche (moins de 15 m), intégré ou noté.
        // Retourne sa position ou null.
        public static Vector3? RemoveNearest() {
            var me = PlayerController.Local; if (me == null || GameManager.Instance == null) return null; int map = GameManager.Instance.MapID;
            // Because bestD starts at 15 and the test is strict, only placements closer than 15 m
            // count. On a tie, the built-in seen first wins.
            float[] best = null; bool builtin = false; float bestD = 15f;
            Action<float[],bool> consider = (v, isBuiltin) => {
                if ((int)v[0] != map || IsRemoved(v)) return;
                float d = Vector3.Distance(me.transform.position, new Vector3(v[1], v[2], v[3])); if (d < bestD) { bestD = d; best = v; builtin = isBuiltin; }
            };
            foreach (var v in Builtin) consider(v, true);
            foreach (var v in Recorded) consider(v, false);
            if (best == null) { ModToast.Show("Aucun ponton à moins de 15 m.", 4f); return null; }
            // Built-ins cannot leave the array, so they are hidden through Removed and the removed
            // file. A recorded entry is taken out of the list and the file is rewritten from
            // memory, which also drops unparsed or duplicate lines.
            if (builtin) { Removed.Add(best); File.AppendAllText(RemovedPath, Line(best) + "\n"); }
            else {
                Recorded.Remove(best);
                var all = new List<string>(); foreach (var v in Recorded) all.Add(Line(v)); File.WriteAllLines(FilePath, all.ToArray());
            }
            Log.Info("[WildHunt] Ponton retiré : " + Line(best));
            ModToast.Show("Ponton retiré : <b>" + Line(best) + "</b>", 5f);
            return new Vector3(best[1], best[2], best[3]);
        }
        static bool IsRemoved(float[] v) { foreach (var r in Removed) if (Same(r, v)) return true; return false; }
        static bool Known(float[] v) {
            // Uses the same 1 m, same-map test as Same, but ignores Removed.
            foreach (var b in Builtin) if ((int)b[0] == (int)v[0] && (new Vector3(b[1]-v[1], b[2]-v[2], b[3]-v[3])).sqrMagnitude < 1f) return true;
            return false;
        }
        public static List<Vector4> For(int map) {
            var list = new List<Vector4>();
            // Built-ins come before recorded entries, and removed ones are filtered out of both.
            foreach (var v in Builtin) if ((int)v[0] == map && !IsRemoved(v)) list.Add(new Vector4(v[1], v[2], v[3], v[4]));
            foreach (var v in Recorded) if ((int)v[0] == map && !IsRemoved(v)) list.Add(new Vector4(v[1], v[2], v[3], v[4]));
            return list;
        }
        public static void RecordHere() {
            var me = PlayerController.Local; if (me == null || GameManager.Instance == null) return;
            var cam = me.LocalCameraHandler != null ? me.LocalCameraHandler.LocalCamera : null;
            var p = me.transform.position;
            // Uses the camera's heading when there is one, otherwise the player body's. The Unity
            // euler y value lies in 0 to 360.
            float yaw = cam != null ? cam.transform.eulerAngles.y : me.transform.eulerAngles.y;
            int map = GameManager.Instance.MapID;
            string line = string.Format(CultureInfo.InvariantCulture, "{0};{1:0.00};{2:0.00};{3:0.00};{4:0}", map, p.x, p.y, p.z, yaw);
            File.AppendAllText(FilePath, line + "\n");
            // Memory keeps the full yaw while the file stores it rounded, and no duplicate check
            // is made against built-ins here.
            Recorded.Add(new[] { (float)map, p.x, p.y, p.z, yaw });
            Log.Info("[WildHunt] Ponton noté : " + line);
            LycansMods.Shared.ModToast.Show("Ponton noté : <b>" + line + "</b>", 6f);
        }
    }
}
