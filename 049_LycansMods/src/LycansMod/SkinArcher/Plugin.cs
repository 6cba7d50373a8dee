/*
 * Sets up the Archer player skin when the plugin wakes. Awake wires the logger, checks the
 * dev-mode guard, builds one SkinAppearanceServiceCore for the archer model and registers its
 * callbacks with PlayerSkins and ModRegistry. Update and LateUpdate then pass each frame on to
 * that core.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using LycansMods.Shared.Skins;
using UnityEngine;

namespace LycansMod.SkinArcher
{
    [BepInPlugin("lycans.skin.archer", "Lycans Skin Archer", "1.0.5")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// These constants repeat the literals in the BepInPlugin attribute, and Guid is also the
        /// key given to ModRegistry.
        /// </summary>
        public const string Guid = "lycans.skin.archer";
        public const string Name = "Lycans Skin Archer";
        public const string Version = "1.0.5";
        public const string Status = "stable";

        private SkinAppearanceServiceCore _core;

        private void Awake()
        {
            Log.Use(Logger);
            // Returning here leaves the skin, its calibration and the registry entry unregistered.
            if (!DevMode.Guard(this, Name, Status)) return;

            _core = new SkinAppearanceServiceCore(
                "SkinArcher",
                "Assets/prefabs/archer.model",
                new Vector3(0.52f, 0.52f, 0.51f),
                new Vector3(0f, 0.71f, 0f), new Vector3(0f, 0f, 0.23f), 0.82f,
                null, null, null, null, null, false, false
            );

            // The "archer" key links this entry to the calibration entry below, so both calls must
            // use the same key.
            PlayerSkins.Register("archer", "Archer", false,
                _core.SetPlayerAppearance, _core.SetReplacementVisible,
                _core.ApplyColorIndex, _core.GetSkinAnimator);
            PlayerSkins.RegisterCalibration("archer",
                _core.GetManualScale, _core.SetManualScale,
                _core.GetManualPosition, _core.SetManualPosition,
                _core.GetManualCameraOffset, _core.SetManualCameraOffset, _core.ToggleOriginalMeshVisibility, null);
            ModRegistry.Register(Guid, "skin:archer");

            Logger.LogInfo("Lycans Skin Archer 1.0.5 chargé.");
        }

        private void Update() { _core.Tick(); }
        private void LateUpdate() { _core.LateTick(); }
    }

    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.SkinArcher";
        public const string PLUGIN_NAME = "LycansMod.SkinArcher";
        public const string PLUGIN_VERSION = "1.0.0";
    }

}
