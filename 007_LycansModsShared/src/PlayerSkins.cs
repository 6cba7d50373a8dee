using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Registries live in AppDomain data, not static fields, so every mod assembly sees one shared
    /// table even with its own copy of this class.
    /// </summary>
    public static class PlayerSkins
    {
        // Registre par AppDomain : [label, isWerewolf, select, setVisible, setColor, getAnimator]
        private const string DefinitionsKey = "lycans.mods.skins.definitions";

        /// <summary>
        /// Enregistre un skin pour tous les joueurs.
        /// animator : renvoie l'Animator du skin pour le joueur donné.
        /// Le skin est aussi exposé comme « extra animator » du moteur d'animations
        /// (clé "skin.&lt;key&gt;").
        /// </summary>
        public static void Register(string key, string label, bool werewolf,
            Action<int, bool> select, Action<int, bool> setVisible, Action<int, int> setColor,
            Func<int, Animator> animator)
        {
            // A second Register with the same key replaces the first definition; the extra
            // animator is registered again under the same name.
            Definitions()[key] = new object[] { label, werewolf, select, setVisible, setColor, animator };
            // A null player yields a null animator without calling the skin.
            CustomAnimations.RegisterExtraAnimator("skin." + key, p =>
                p == null ? null : animator(p.Index));
            // Every machine with a skin needs the two network actions of the skin choice.
            AppearanceHooks.Install();
        }

        /// <summary>Le skin de cette clé a des variantes de couleur (il a donné un setColor).</summary>
        public static bool HasColors(string key)
        {
            object[] definition;
            return key != null && Definitions().TryGetValue(key, out definition) && definition[4] is Action<int, int>;
        }

        private const string CalibrationKey = "lycans.mods.skins.calibration";

        /// <summary>
        /// Enregistre une calibration pour un skin.
        /// Les actions d'int sont des index de joueur.
        /// Les Func&lt;int, Vector3&gt; retournent la valeur courante.
        /// Les Action&lt;int, Vector3&gt; reçoivent la nouvelle valeur calculée.
        /// toggleOriginal : bascule la visibilité de l'original du joueur.
        /// setCalibrationMode : appelé avec true au démarrage de la calibration, false à la fin.
        /// Peut rester null si le skin n'a pas besoin de ce signal.
        /// </summary>
        public static void RegisterCalibration(string key,
            Func<int, Vector3> getScale, Action<int, Vector3> setScale,
            Func<int, Vector3> getPosition, Action<int, Vector3> setPosition,
            Func<int, Vector3> getCamera, Action<int, Vector3> setCamera,
            Action<int> toggleOriginal,
            Action<bool> setCalibrationMode = null)
        {
            // Slot order is fixed: readers index this array by position, so adding a field must go
            // at the end.
            Calibrations()[key] = new object[] {
                getScale, setScale,
                getPosition, setPosition,
                getCamera, setCamera,
                toggleOriginal, setCalibrationMode
            };
        }

        /// <summary>
        /// Ordinal comparer keeps enumeration order stable across cultures, so skin lists appear in
        /// the same order on every machine.
        /// </summary>
        public static SortedDictionary<string, object[]> Calibrations()
        {
            SortedDictionary<string, object[]> table =
                AppDomain.CurrentDomain.GetData(CalibrationKey) as SortedDictionary<string, object[]>;
            // The "as" cast also rejects a table of another type stored under the same key, which
            // then gets replaced.
            if (table != null) return table;
            table = new SortedDictionary<string, object[]>(StringComparer.Ordinal);
            AppDomain.CurrentDomain.SetData(CalibrationKey, table);
            return table;
        }

        public static SortedDictionary<string, object[]> Definitions()
        {
            SortedDictionary<string, object[]> table =
                AppDomain.CurrentDomain.GetData(DefinitionsKey) as SortedDictionary<string, object[]>;
            if (table != null) return table;
            table = new SortedDictionary<string, object[]>(StringComparer.Ordinal);
            AppDomain.CurrentDomain.SetData(DefinitionsKey, table);
            return table;
        }
    }
}
