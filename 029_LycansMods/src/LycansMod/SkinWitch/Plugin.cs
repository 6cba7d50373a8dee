/*
 * Sets up a BepInEx plugin that hands a witch model asset path to the shared skin system. Awake
 * wires the logger, checks DevMode.Guard, and builds one SkinAppearanceServiceCore from fixed
 * vector, float and flag arguments. It then registers that core's methods as the callbacks for the
 * "witch" skin and its calibration hooks. Update and LateUpdate forward each frame to the core's
 * Tick and LateTick, so a single core instance serves both registration callbacks and per-frame
 * work.
 */
using BepInEx;
using LycansMod.SkinWitch;
using LycansMods.Shared;
using LycansMods.Shared.Skins;
using UnityEngine;

namespace LycansMod.SkinWitch
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.skin.witch";
        public const string Name = "Lycans Skin Sorcière";
        public const string Version = "1.0.5";
        public const string Status = "stable";

        private SkinAppearanceServiceCore _core;

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard returns false, Awake stops here, before the core is created or
            // anything is registered.
            if (!DevMode.Guard(this, Name, Status)) return;

            _core = new SkinAppearanceServiceCore("SkinWitch", "Assets/prefabs/witchprefab.model", new UnityEngine.Vector3(1.33f, 1.35f, 1.35f), new UnityEngine.Vector3(0f, -1f, 0f), new UnityEngine.Vector3(0f, 0f, 0.26f), 0.82f, null, null, null, null, null, false, false);

            LycansMods.Shared.PlayerSkins.Register("witch", "Sorcière", false, _core.SetPlayerAppearance, _core.SetReplacementVisible, _core.ApplyColorIndex, _core.GetSkinAnimator);
            LycansMods.Shared.PlayerSkins.RegisterCalibration("witch", _core.GetManualScale, _core.SetManualScale, _core.GetManualPosition, _core.SetManualPosition, _core.GetManualCameraOffset, _core.SetManualCameraOffset, _core.ToggleOriginalMeshVisibility, null);
            // Records this plugin's Guid together with one string tag naming the witch skin.
            ModRegistry.Register(Guid, new string[] { "skin:witch" });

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
