/*
 * Runs mod hooks after the game's LightingManager methods, and at night lets mods force a flat
 * ambient mode. Each hook calls orig first, so mods react to the state the game just set. The
 * state is static and shared: _wasNight detects the day/night switch, and _ambientCaptured with
 * _baseAmbient keeps the mode found before forcing so it can be put back.
 */
using System.Collections.Generic;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace LycansMod.Core
{
    /// <summary>
    /// Éclairage : trois points d'extension
    ///  - mise à jour courante de LightingManager.UpdateLighting ;
    ///  - FixedUpdateNetwork : changement jour/nuit ;
    ///  - FixedUpdateNetwork pendant la nuit : Data["flat"] demande un
    ///    ambiant constant, sinon le mode d'ambiant d'origine est restauré.
    /// </summary>
    internal static class LightingCore
    {
        private static readonly IDictionary<string, object> Data =
            LightingRules.NewData();

        /// <summary>
        /// Starts false, so a first tick at night fires NightChanged once.
        /// </summary>
        private static bool _wasNight;
        private static bool _ambientCaptured;
        private static AmbientMode _baseAmbient;

        public static void Install()
        {
            On.LightingManager.UpdateLighting += (orig, self) =>
            {
                orig(self);

                if (self == null)
                {
                    return;
                }

                LightingRules.Reset(Data, self);
                HookPipeline.RunAfter("LightingManager.UpdateLighting", Data);
            };

            On.LightingManager.FixedUpdateNetwork += (orig, self) =>
            {
                orig(self);

                if (self == null)
                {
                    // A null manager ends any forcing in progress.
                    RestoreAmbient();
                    return;
                }

                // === Changement jour/nuit ===
                LightingRules.Reset(Data, self);
                // Night runs from 18 to 6: 23.5 and 5.9 count as night, while 6.0 and 17.99 count
                // as day.
                bool night = self._localTimeOfDay >= 18f || self._localTimeOfDay < 6f;
                if (night != _wasNight)
                {
                    _wasNight = night;
                    HookPipeline.RunAfter("LightingManager.NightChanged", Data);
                }

                // === Ambiant constant pendant la nuit ===
                LightingRules.Reset(Data, self);
                // Data was reset just before, so this hook does not see values left by
                // NightChanged. By day the hook is skipped, and flat keeps the value Reset gave
                // it.
                if (night)
                {
                    HookPipeline.RunAfter("LightingManager.FlatAmbient", Data);
                }

                if ((bool)Data["flat"] == false)
                {
                    RestoreAmbient();
                    return;
                }

                // Capture une seule fois pour ne pas restaurer une valeur
                // déjà forcée.
                if (_ambientCaptured == false)
                {
                    // Captured once, before the first forcing, so a later tick does not take Flat
                    // as the base.
                    _baseAmbient = RenderSettings.ambientMode;
                    _ambientCaptured = true;
                }

                RenderSettings.ambientMode = AmbientMode.Flat;
            };
        }

        private static void RestoreAmbient()
        {
            if (_ambientCaptured == false)
            {
                return;
            }

            // Clearing the flag makes the next forcing capture the mode again.
            RenderSettings.ambientMode = _baseAmbient;
            _ambientCaptured = false;
        }
    }
}
