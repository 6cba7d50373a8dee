/*
 * Registers a werewolf skin with the shared skin and calibration registries, and drives a
 * per-player appearance service from Unity's frame callbacks. Awake routes logs, stops if the
 * dev-mode guard refuses, then hands the service's methods to PlayerSkins as callbacks and
 * announces the capability. The service keeps two per-player maps: the skin a player wants and the
 * skin actually shown. One SkinAppearanceServiceCore per defined skin does the model swap.
 * SyncPlayer reconciles the two maps, wanting a skin only while the player is a wolf or is the
 * local player in calibration mode. Update and LateUpdate forward to the service's Tick and
 * LateTick.
 */
using System.Collections.Generic;
using System.Linq;
using LycansMods.Shared;
using BepInEx;
using LycansMods.Shared.Skins;
using UnityEngine;

namespace LycansMod.SkinWerewolf;

/// <summary>
/// BepInEx identifies this plugin by the Guid, Name and Version constants declared in this class.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "lycans.skin.werewolf";
    public const string Name = "Lycans Skin Werewolf";
    public const string Version = "1.0.7";

    // Lifecycle status, checked by the dev-mode guard.
    public const string Status = "stable";

    /// <summary>
    /// Id used when the skin is selected; it must match an Id in WerewolfSkins, or
    /// SetPlayerWerewolfSkin logs a warning and ignores it.
    /// </summary>
    private const int BaseSkinId = 1;

    private void Awake()
    {
        // Route shared services' internal logs to this mod.
        Log.Use(Logger);

        // Dev mode first (before any other init).
        if (!DevMode.Guard(this, Name, Status)) return;

        // The first access to Instance builds the service and one core per entry in WerewolfSkins.
        var service = WerewolfAppearanceService.Instance;

        // Selecting maps to BaseSkinId and deselecting maps to SkinIdNone, which clears the
        // player's choice; visibility, colour and animator calls only reach a core while a skin is
        // active for that player.
        PlayerSkins.Register(
            "werewolf",
            "Loup-garou",
            werewolf: true,
            select: (index, selected) => service.SetPlayerWerewolfSkin(index, selected ? BaseSkinId : WerewolfAppearanceService.SkinIdNone),
            setVisible: service.SetReplacementVisible,
            setColor: service.SetColorIndex,
            animator: service.GetSkinAnimator);

        // Each calibration callback acts on the player's active core, so with no active skin the
        // getters return identity defaults and the setters do nothing.
        PlayerSkins.RegisterCalibration(
            "werewolf",
            service.GetManualScale,
            service.SetManualScale,
            service.GetManualPosition,
            service.SetManualPosition,
            service.GetManualCameraOffset,
            service.SetManualCameraOffset,
            service.ToggleOriginalMeshVisibility,
            service.SetCalibrationMode);

        // Announces the "skin:werewolf" capability to the mod registry.
        ModRegistry.Register(Guid, "skin:werewolf");

        Logger.LogInfo("Lycans Skin Werewolf " + Version + " chargé.");
    }

    private void Update()
    {
        // Per-frame resync of players, followed by each core's own tick.
        WerewolfAppearanceService.Instance.Tick();
    }

    private void LateUpdate()
    {
        WerewolfAppearanceService.Instance.LateTick();
    }
}

/// <summary>
/// Swaps the werewolf model for the selected skin while a player is transformed.
/// Skin 1 is the base werewolf replacement.
/// </summary>
internal sealed class WerewolfAppearanceService
{
    public const int SkinIdNone = 0;

    /// <summary>
    /// Per-skin settings passed unchanged to the core constructor; the defaults leave scale,
    /// position, camera and visual scale unaltered.
    /// </summary>
    internal sealed class WerewolfSkinDefinition
    {
        public int Id;
        public string Name;
        public string BundlePath;
        public Vector3 ScaleMultiplier = Vector3.one;
        public Vector3 PositionOffset = Vector3.zero;
        public Vector3 CameraOffset = Vector3.zero;
        public float VisualScaleMultiplier = 1f;
    }

    /// <summary>
    /// Each Id becomes a key in _cores, so a repeated Id would replace the earlier core.
    /// </summary>
    private static readonly WerewolfSkinDefinition[] WerewolfSkins =
    {
        new WerewolfSkinDefinition
        {
            Id = 1,
            Name = "WerewolfBase",
            BundlePath = "Assets/prefabs/werewolf/werewolf_base.model",
        },
    };

    private static WerewolfAppearanceService _instance;
    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public static WerewolfAppearanceService Instance => _instance ?? (_instance = new WerewolfAppearanceService());

    /// <summary>
    /// Skin id to the core that loads and applies that skin.
    /// </summary>
    private readonly Dictionary<int, SkinAppearanceServiceCore> _cores = new Dictionary<int, SkinAppearanceServiceCore>();
    /// <summary>
    /// Player index to wanted skin id; SkinIdNone is never stored, because clearing removes the
    /// key.
    /// </summary>
    private readonly Dictionary<int, int> _selectedSkin = new Dictionary<int, int>();
    /// <summary>
    /// Player index to the skin id whose core confirmed it was applied.
    /// </summary>
    private readonly Dictionary<int, int> _activeSkin = new Dictionary<int, int>();
    /// <summary>
    /// Calibration mode: the local player counts as transformed even when not a wolf.
    /// </summary>
    private bool _previewApplyLocal;

    private WerewolfAppearanceService()
    {
        foreach (var skin in WerewolfSkins)
        {
            // Each core targets the game's wolf renderer and animator through the selectors below.
            _cores[skin.Id] = new SkinAppearanceServiceCore(
                "WerewolfAppearanceService:" + skin.Name,
                skin.BundlePath,
                skin.ScaleMultiplier,
                skin.PositionOffset,
                skin.CameraOffset,
                skin.VisualScaleMultiplier,
                targetRendererSelector: GetWolfRenderer,
                sourceAnimatorSelector: GetWolfAnimator);
        }
    }

    public static WerewolfSkinDefinition[] GetAvailableSkins() => WerewolfSkins;

    private static SkinnedMeshRenderer GetWolfRenderer(PlayerController player)
    {
        return player != null ? player.wolfMeshRenderer : null;
    }

    private static Animator GetWolfAnimator(PlayerController player)
    {
        return player != null ? player.wolfAnimator : null;
    }

    // -- Wolf detection ------------------------------------------------

    private bool IsTransformed(PlayerController player)
    {
        if (player == null) return false;
        // Lets calibration preview the skin on the local player outside the wolf form.
        if (_previewApplyLocal && player == PlayerController.Local) return true;
        return player.IsWolf;
    }

    private static PlayerController GetPlayerByIndex(int playerIndex)
    {
        return PlayerLookup.ByIndex(playerIndex);
    }

    // -- Public API ----------------------------------------------------

    /// <summary>Wanted skin for a player (in the menu), independent of wolf state.</summary>
    public int GetSelectedSkin(int playerIndex)
    {
        return _selectedSkin.TryGetValue(playerIndex, out var id) ? id : SkinIdNone;
    }

    /// <summary>Sets the wanted skin for a player. skinId 0 clears the choice;
    /// ids not registered in WerewolfSkins are ignored with a warning.</summary>
    public void SetPlayerWerewolfSkin(int playerIndex, int skinId)
    {
        // Unknown ids are rejected before any state changes, so an earlier selection is kept.
        if (skinId != SkinIdNone && !_cores.ContainsKey(skinId))
        {
            Log.Warning($"[WerewolfAppearanceService] Unknown werewolf skin id {skinId}, ignoring");
            return;
        }
        if (skinId == SkinIdNone)
            _selectedSkin.Remove(playerIndex);
        else
            _selectedSkin[playerIndex] = skinId;
        // Applies the change at once if the player is already transformed; otherwise Tick picks it
        // up later.
        SyncPlayer(playerIndex);
    }

    /// <summary>Players with a selected skin.</summary>
    public int[] GetSelectedPlayerIndices() => _selectedSkin.Keys.ToArray();

    /// <summary>True if the skinned model is currently active for the player.</summary>
    public bool IsAppliedForPlayer(int playerIndex)
    {
        return _activeSkin.ContainsKey(playerIndex);
    }

    public Animator GetSkinAnimator(int playerIndex)
    {
        // Null when no skin is active; otherwise the active core provides the animator.
        return _activeSkin.TryGetValue(playerIndex, out var skinId) ? _cores[skinId].GetSkinAnimator(playerIndex) : null;
    }

    public void SetReplacementVisible(int playerIndex, bool visible)
    {
        if (_activeSkin.TryGetValue(playerIndex, out var skinId))
            _cores[skinId].SetReplacementVisible(playerIndex, visible);
    }

    public void SetCalibrationMode(bool enabled)
    {
        // Flipping the flag changes what SyncPlayer wants for the local player, so the local
        // player is resynced straight away.
        _previewApplyLocal = enabled;
        var local = PlayerController.Local;
        if (local != null)
            SyncPlayer(local.Index);
    }

    public void SetColorIndex(int playerIndex, int colorIndex)
    {
        if (_activeSkin.TryGetValue(playerIndex, out var skinId))
            _cores[skinId].ApplyColorIndex(playerIndex, colorIndex);
    }

    // -- Synchronisation -----------------------------------------------

    private void SyncPlayer(int playerIndex)
    {
        var player = GetPlayerByIndex(playerIndex);
        // Example: selected skin 1, wolf, nothing active gives want 1 and current 0, so the skin
        // is applied; a player who stops being a wolf gives want 0 and current 1, so the skin is
        // removed.
        var want = IsTransformed(player) ? GetSelectedSkin(playerIndex) : SkinIdNone;
        var current = _activeSkin.TryGetValue(playerIndex, out var id) ? id : SkinIdNone;
        if (want == current) return;

        // The old skin is removed first, so a player never has two replacements at once.
        if (current != SkinIdNone)
        {
            _cores[current].SetPlayerAppearance(playerIndex, false);
            _activeSkin.Remove(playerIndex);
        }

        if (want != SkinIdNone)
        {
            _cores[want].SetPlayerAppearance(playerIndex, true);
            // The id is recorded only if the core reports success; otherwise current stays
            // SkinIdNone and the next Tick tries again.
            if (_cores[want].IsAppliedForPlayer(playerIndex))
                _activeSkin[playerIndex] = want;
        }
    }

    public void Tick()
    {
        // Players with a selection or an active replacement are resynced every frame.
        var indices = _selectedSkin.Keys.Union(_activeSkin.Keys).ToArray();
        for (var i = 0; i < indices.Length; i++)
        {
            // Each player is synced in its own try, so one failure does not stop the others.
            try { SyncPlayer(indices[i]); }
            catch (System.Exception e)
            {
                // On failure, drop the replacement and fall back to the base appearance.
                Log.Error($"[WerewolfAppearanceService] Joueur {indices[i]} : {e.Message} — apparence de base.");
                if (_activeSkin.TryGetValue(indices[i], out var id))
                {
                    if (id != SkinIdNone)
                    {
                        // Failures during cleanup are swallowed so they cannot escape Tick.
                        try { _cores[id].SetPlayerAppearance(indices[i], false); }
                        catch (System.Exception) { }
                    }
                }
                // The selection is kept, so the next Tick tries to apply the skin again.
                _activeSkin.Remove(indices[i]);
            }
        }

        // Cores tick after the sync, so they see this frame's changes.
        foreach (var core in _cores.Values)
            core.Tick();
    }

    public void LateTick()
    {
        foreach (var core in _cores.Values)
            core.LateTick();
    }

    public void RevertLocalPlayer()
    {
        var local = PlayerController.Local;
        if (local == null) return;
        // Clearing the selection makes SyncPlayer want SkinIdNone, which removes any active
        // replacement.
        _selectedSkin.Remove(local.Index);
        SyncPlayer(local.Index);
    }

    /// <summary>
    /// Null when the player has no active skin; the manual getters and setters below rely on this
    /// to fall back or do nothing.
    /// </summary>
    private SkinAppearanceServiceCore ActiveCore(int playerIndex) =>
        _activeSkin.TryGetValue(playerIndex, out var id) ? _cores[id] : null;

    /// <summary>
    /// The defaults match the identity values in WerewolfSkinDefinition: scale one, offsets zero.
    /// </summary>
    public Vector3 GetManualScale(int playerIndex) => ActiveCore(playerIndex)?.GetManualScale(playerIndex) ?? Vector3.one;
    public Vector3 GetManualPosition(int playerIndex) => ActiveCore(playerIndex)?.GetManualPosition(playerIndex) ?? Vector3.zero;
    public Vector3 GetManualCameraOffset(int playerIndex) => ActiveCore(playerIndex)?.GetManualCameraOffset(playerIndex) ?? Vector3.zero;
    public void SetManualScale(int playerIndex, Vector3 value) { ActiveCore(playerIndex)?.SetManualScale(playerIndex, value); }
    public void SetManualPosition(int playerIndex, Vector3 value) { ActiveCore(playerIndex)?.SetManualPosition(playerIndex, value); }
    public void SetManualCameraOffset(int playerIndex, Vector3 value) { ActiveCore(playerIndex)?.SetManualCameraOffset(playerIndex, value); }
    public void ToggleOriginalMeshVisibility(int playerIndex) { ActiveCore(playerIndex)?.ToggleOriginalMeshVisibility(playerIndex); }

    // No-ops for the werewolf model.
    public void CycleProxyShader() { }
    public void CycleTargetMaterial() { }
}
