/*
 * Adds a gardener player skin to the shared skin system. Awake routes logging, passes the
 * development guard, then builds one SkinAppearanceServiceCore from a model bundle, size and
 * offset vectors and colour-bundle name patterns. It hands that core's methods to PlayerSkins as
 * both skin and calibration callbacks and lists the skin with ModRegistry. From then on, Unity's
 * per-frame Update and LateUpdate drive the same core.
 */
using BepInEx;
using LycansMods.Shared;
using LycansMods.Shared.Skins;
using UnityEngine;

namespace LycansMod.SkinGardener
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "lycans.skin.gardener";
        public const string Name = "Lycans Skin Jardinier";
        public const string Version = "1.0.5";
        public const string Status = "stable";
        private SkinAppearanceServiceCore _core;

        private void Awake()
        {
            // Points the shared Log calls at this plug-in's logger before any other step runs.
            Log.Use(Logger);
            // When the guard refuses, it disables the plug-in, so Update and LateUpdate, which need
            // _core, never run.
            if (!DevMode.Guard(this, Name, Status)) return;
            _core = new SkinAppearanceServiceCore("SkinGardener", "Assets/prefabs/gardener.model", new Vector3(0.54f, 0.53f, 0.53f), new Vector3(0f, -0.29f, 0f), new Vector3(0f, 0f, 0.21f), 0.82f, "Assets/prefabs/gardener_colors.model", new[] { "Color_{0}", "peasent_gardener_{0}", "peasant_gardener_{0}" }, "Assets/materials/peasent_gardener_{0}.png", null, null, false, false);
            // Every callback is a method of the one _core instance, so appearance, visibility,
            // colour and animator handling share its state.
            PlayerSkins.Register("gardener", "Jardinier", false, _core.SetPlayerAppearance, _core.SetReplacementVisible, _core.ApplyColorIndex, _core.GetSkinAnimator);
            // The final null leaves the last calibration callback unset.
            PlayerSkins.RegisterCalibration("gardener", _core.GetManualScale, _core.SetManualScale, _core.GetManualPosition, _core.SetManualPosition, _core.GetManualCameraOffset, _core.SetManualCameraOffset, _core.ToggleOriginalMeshVisibility, null);
            ModRegistry.Register(Guid, new[] { "skin:gardener" });
            Logger.LogInfo("Lycans Skin Jardinier 1.0.5 chargé.");
        }

        private void Update() { _core.Tick(); }
        /// <summary>
        /// Unity calls LateUpdate after every Update in a frame, so LateTick runs after all Tick
        /// calls.
        /// </summary>
        private void LateUpdate() { _core.LateTick(); }
    }
}
