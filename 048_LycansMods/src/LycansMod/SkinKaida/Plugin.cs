/*
 * Compile-time identity strings for the plugin: GUID, display name and version.
 */
using BepInEx;
using LycansMods.Shared;
using LycansMods.Shared.Skins;
using UnityEngine;

namespace LycansMod.SkinKaida
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.skin.kaida";
        public const string Name = "Lycans Skin Kaida";
        public const string Version = "1.0.5";
        public const string Status = "stable";

        private SkinAppearanceServiceCore _core;

        private void Awake()
        {
            Log.Use(Logger);
            // If the guard declines, nothing is built or registered.
            if (!DevMode.Guard(this, Name, Status))
                return;
            // The {0} slot in the name and material patterns takes a colour index, so index 2
            // gives Color_2 or peasent_kaida_2.
            _core = new SkinAppearanceServiceCore(
                "SkinKaida", "Assets/prefabs/kaida.model",
                new Vector3(0.51f, 0.51f, 0.51f), new Vector3(0f, -0.29f, 0f), new Vector3(0f, 0f, 0.21f), 0.82f,
                "Assets/prefabs/kaida_colors.model",
                new[] { "Color_{0}", "peasent_kaida_{0}", "peasant_kaida_{0}" },
                "Assets/materials/peasent_kaida_{0}.png",
                null, null,
                false,
                false);
            PlayerSkins.Register("kaida", "Kaida", false,
                _core.SetPlayerAppearance, _core.SetReplacementVisible, _core.ApplyColorIndex,
                _core.GetSkinAnimator);
            PlayerSkins.RegisterCalibration("kaida",
                _core.GetManualScale, _core.SetManualScale,
                _core.GetManualPosition, _core.SetManualPosition,
                _core.GetManualCameraOffset, _core.SetManualCameraOffset,
                _core.ToggleOriginalMeshVisibility, null);
            ModRegistry.Register(Guid, "skin:kaida");
            Logger.LogInfo(Name + " " + Version + " chargé.");
        }

        private void Update()
        {
            _core.Tick();
        }

        private void LateUpdate()
        {
            _core.LateTick();
        }
    }
}
