/*
 * Keeps garage spots per map from two sources: a built-in array and spots read from a text file in
 * the BepInEx config folder. Load rebuilds the shared Recorded list from that file, and For
 * returns a map's built-in spots first, then its recorded ones. RecordHere appends the local
 * player's position and view yaw to both the file and the list. RemoveNearest drops one recorded
 * spot and rewrites the file from whatever remains in the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace LycansMod.DemonCarMod
{
    /// <summary>
    /// The garage spots the demon car parks at.
    /// One "map;x;y;z;yaw" per line, in the file : only a handful are built in, and the file lets you
    /// hand-append what you recorded, without recompiling.
    /// </summary>
    internal static class Parking
    {
        // A clean car bay. map;x;y;z;yaw.
        private static readonly float[][] Builtin = new float[][]
        {
            new float[] { 1f, 98.61f, 22.28f, 179.09f, 93f },
        };

        // Place recorded in the file (same format), whatever the map.
        private static readonly List<float[]> Recorded = new List<float[]>();

        private static string FilePath =>
            Path.Combine(BepInEx.Paths.ConfigPath, "lycans.demon-car.parking.txt");

        public static void Load()
        {
            // Clearing first lets Load run again without duplicating entries. If the file is
            // missing, only the built-in spots remain.
            Recorded.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] p = line.Split(';');
                // Lines with fewer than five fields, blank ones included, are skipped. Any fields
                // after the fifth are ignored.
                if (p.Length < 5) continue;
                float[] v = new float[5];
                bool ok = true;
                // The invariant culture makes "98.61" parse the same under any locale, and ok
                // stays true only if all five fields parse.
                for (int k = 0; k < 5; k++)
                    ok &= float.TryParse(p[k].Trim(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out v[k]);
                if (ok && !Known(v)) Recorded.Add(v);
            }
            LycansMods.Shared.Log.Info("[DemonCar] " + Recorded.Count + " place(s) de parking notée(s).");
        }

        /// <summary>
        /// Maps are compared after truncating to int, and yaw is ignored. For example, a gap of
        /// 0.59 on x alone gives sqrMagnitude 0.35, which is under 1, so the spot counts as known.
        /// </summary>
        private static bool Known(float[] v)
        {
            foreach (float[] p in Builtin)
                if ((int)p[0] == (int)v[0] &&
                    new Vector3(p[1] - v[1], p[2] - v[2], p[3] - v[3]).sqrMagnitude < 1f) return true;
            return false;
        }

        /// <summary>The garage spots of a map — the built-in ones, then the recorded ones.</summary>
        public static List<Vector4> For(int map)
        {
            var spots = new List<Vector4>();
            foreach (float[] p in Builtin)
                if ((int)p[0] == map) spots.Add(new Vector4(p[1], p[2], p[3], p[4]));
            foreach (float[] p in Recorded)
                if ((int)p[0] == map) spots.Add(new Vector4(p[1], p[2], p[3], p[4]));
            return spots;
        }

        /// <summary>
        /// The map is written as an int, coordinates to two decimals and yaw to whole degrees, so a
        /// yaw of 93.6 is written as 94.
        /// </summary>
        private static string Line(float[] v) =>
            string.Format(CultureInfo.InvariantCulture, "{0};{1:0.00};{2:0.00};{3:0.00};{4:0}",
                (int)v[0], v[1], v[2], v[3], v[4]);

        /// <summary>Records where the player is standing as a garage spot.</summary>
        public static Vector4? RecordHere()
        {
            PlayerController p = PlayerController.Local;
            if (p == null || GameManager.Instance == null) return null;
            // Yaw comes from the camera when there is one; otherwise it falls back to the player
            // body's rotation.
            Camera cam = p.LocalCameraHandler != null ? p.LocalCameraHandler.LocalCamera : null;
            Vector3 pos = p.transform.position;
            float yaw = cam != null ? cam.transform.eulerAngles.y : p.transform.eulerAngles.y;
            float[] v = { GameManager.Instance.MapID, pos.x, pos.y, pos.z, yaw };
            File.AppendAllText(FilePath, Line(v) + "\n");
            // RecordHere does not check Known, so a spot near a built-in one is kept now but
            // dropped on the next Load.
            Recorded.Add(v);
            LycansMods.Shared.Log.Info("[DemonCar] Place de parking notée : " + Line(v));
            LycansMods.Shared.ModToast.Show("Place de parking notée : <b>" + Line(v) + "</b>", 6f);
            return new Vector4(pos.x, pos.y, pos.z, yaw);
        }

        /// <summary>Removes the recorded spot nearest to the player, then rewrites the file.</summary>
        public static void RemoveNearest()
        {
            PlayerController p = PlayerController.Local;
            if (p == null || GameManager.Instance == null) return;
            int map = GameManager.Instance.MapID;
            float[] target = null;
            // Starting best at 15 means only same-map spots strictly closer than 15 units can be
            // chosen.
            float best = 15f;
            foreach (float[] v in Recorded)
            {
                float d = Vector3.Distance(p.transform.position, new Vector3(v[1], v[2], v[3]));
                if ((int)v[0] == map && d < best)
                {
                    best = d;
                    target = v;
                }
            }
            if (target == null)
            {
                LycansMods.Shared.ModToast.Show("Aucune place de parking notée à moins de 15 m.", 4f);
                return;
            }
            Recorded.Remove(target);
            var rest = new List<string>();
            foreach (float[] v in Recorded) rest.Add(Line(v));
            // The file ends up holding only the list's spots, so any lines that Load skipped are
            // not written back.
            File.WriteAllLines(FilePath, rest.ToArray());
            LycansMods.Shared.ModToast.Show("Place de parking retirée : <b>" + Line(target) + "</b>", 5f);
        }
    }
}
