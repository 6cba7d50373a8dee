/*
 * Keeps process-wide registries of player skins and their calibration callbacks in AppDomain data,
 * so every loaded assembly reaches the same dictionaries. Register stores a skin definition as an
 * untyped object array and also registers an extra animator for that skin. RegisterCalibration
 * stores calibration callbacks the same way. Definitions and Calibrations create each dictionary
 * on first access, and readers must rely on the positional order of the arrays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Registre de skins joueur : un mod s'y inscrit (valeurs primitives + animator). Les
    /// callbacks prennent l'index du joueur (int).
    /// </summary>
    public static class PlayerSkins
    {
        private const string DefinitionsKey = "lycans.mods.skins.definitions";
        private const string CalibrationKey = "lycans.mods.skins.calibration";

        public static void Register(
            string key,
            string label,
            bool werewolf,
            Action<int, bool> select,
            Action<int, bool> setVisible,
            Action<int, int> setColor,
            Func<int, Animator> animator)
        {
            // Array slots in order are label, werewolf flag, select, setVisible, setColor and
            // animator; a repeated key replaces the earlier entry.
            Definitions()[key] = new object[] { label, werewolf, select, setVisible, setColor, animator };
            // The extra animator passes the player's index to the skin's callback and returns null
            // for a null player.
            CustomAnimations.RegisterExtraAnimator("skin." + key, player => player == null
                ? null
                : animator((int)player.Index));
        }

        /// <summary>
        /// Registre de calibration d'un skin custom : réglages d'échelle, de position et de
        /// caméra de vue. Le callback reçoit l'index du joueur.
        /// </summary>
        public static void RegisterCalibration(
            string key,
            Func<int, Vector3> getScale,
            Action<int, Vector3> setScale,
            Func<int, Vector3> getPosition,
            Action<int, Vector3> setPosition,
            Func<int, Vector3> getCamera,
            Action<int, Vector3> setCamera,
            Action<int> toggleOriginal,
            Action<bool> setCalibrationMode = null)
        {
            // Slots in order are scale get and set, position get and set, camera get and set,
            // toggleOriginal, then setCalibrationMode, which may be null.
            Calibrations()[key] = new object[] { getScale, setScale, getPosition, setPosition,
                getCamera, setCamera, toggleOriginal, setCalibrationMode };
        }

        public static SortedDictionary<string, object[]> Calibrations()
        {
            SortedDictionary<string, object[]> existing =
                AppDomain.CurrentDomain.GetData(CalibrationKey) as SortedDictionary<string, object[]>;
            if (existing != null)
            {
                return existing;
            }

            SortedDictionary<string, object[]> created =
                new SortedDictionary<string, object[]>(StringComparer.Ordinal);
            AppDomain.CurrentDomain.SetData(CalibrationKey, created);
            return created;
        }

        public static SortedDictionary<string, object[]> Definitions()
        {
            SortedDictionary<string, object[]> existing =
                AppDomain.CurrentDomain.GetData(DefinitionsKey) as SortedDictionary<string, object[]>;
            if (existing != null)
            {
                return existing;
            }

            SortedDictionary<string, object[]> created =
                new SortedDictionary<string, object[]>(StringComparer.Ordinal);
            AppDomain.CurrentDomain.SetData(DefinitionsKey, created);
            return created;
        }
    }
}
