using System;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.Grimoire
{
  // Une Camera branchée sur une RenderTexture. Le joueur est rendu comme vu de l'extérieur, puis le modèle d'origine est
  // rétabli au détachement.
  internal sealed class AppearancePreview : MonoBehaviour
  {
    private static AppearancePreview _instance;

    private Camera        _camera;
    private RenderTexture _texture;
    private PlayerController _shown;
    private bool  _active;
    private bool  _wolfShown;
    public float Yaw = 180f; // Face au modèle.

    public RenderTexture Texture => _texture;

    // Pourquoi l'aperçu est hors ligne. Null quand il fonctionne.
    public string Unavailable
    {
      get
      {
        if (PlayerController.Local == null) return S.AppearanceNoGame;
        if (GameManager.LocalGameState != GameState.EGameState.Pregame) return S.PreviewLobbyOnly;
        return null;
      }
    }

    // Le côté représenté : loup ou villageois. L'autre modèle est caché pendant le rendu.
    public bool Wolf;

    /// <summary>
    /// Lazily builds one object that survives scene loads and holds the texture and camera; later
    /// calls return that same instance. The texture is 512×640 with a 24-bit depth buffer.
    /// </summary>
    public static AppearancePreview Get()
    {
      if (_instance != null) return _instance;

      GameObject go = new GameObject("LycansAppearancePreview");
      DontDestroyOnLoad(go);
      _instance = go.AddComponent<AppearancePreview>();

      _instance._texture = new RenderTexture(512, 640, 24) { name = "LycansAppearancePreview", antiAliasing = 2 };

      _instance._camera = go.AddComponent<Camera>();
      _instance._camera.targetTexture = _instance._texture;
      _instance._camera.fieldOfView   = 32f;
      _instance._camera.nearClipPlane = 0.05f;
      _instance._camera.farClipPlane  = 60f;
      _instance._camera.enabled       = false; // Rendu à la demande, dans LateUpdate.

      return _instance;
    }

    public void SetActive(bool on)
    {
      // Switching off hands the model back at once instead of waiting for the next LateUpdate.
      _active = on;
      if (!on) Restore();
    }

    private void LateUpdate()
    {
      PlayerController pc = PlayerController.Local;
      // This check runs every frame, so leaving the lobby, dying or losing the network object
      // stops the preview and restores the model.
      if (!_active || pc == null || pc.Object == null || !pc.Object.IsValid || pc.IsDead
      || GameManager.LocalGameState != GameState.EGameState.Pregame)
      {
        Restore();
        return;
      }

      // Nouveau joueur local : l'ancien est rétabli avant que le nouveau prenne le relais.
      if (_shown != pc)
      {
        Restore();
        _shown     = pc;
        _wolfShown = !Wolf; // Force un premier passage jusqu'au modèle visible.
      }

      // Third-person models are forced on every frame, because the game may hide them again for
      // first-person view.
      pc.ShowThirdPersonModels(true);

      // Bascule loup/villageois à la volée.
      if (Wolf != _wolfShown)
      {
        _wolfShown = Wolf;
        AppearanceHooks.PreviewWolf = Wolf;
        pc.UpdateModel(Wolf);
      }

      // Seul le côté représenté est affiché : sans ce masquage, la tête de loup traverse le chapeau.
      if (pc.villagerMeshRenderer != null && pc.wolfMeshRenderer != null)
      {
        // When a custom skin is set for that side, the base mesh stays hidden.
        bool showVillager = !Wolf && AppearanceHooks.CurrentSkin(false) == null;
        bool showWolf     =  Wolf && AppearanceHooks.CurrentSkin(true)  == null;

        // The renderer is written only to show it or to hide it for the other side. With a
        // villager skin in villager mode it is left untouched, and the same holds for the wolf
        // line below.
        if (showVillager || Wolf) pc.villagerMeshRenderer.enabled = showVillager;
        if (showWolf     || !Wolf) pc.wolfMeshRenderer.enabled    = showWolf;
        // Hats belong to the villager only. SetActive is called only when the state is wrong.
        if (pc.hats != null && pc.hats.activeSelf == Wolf) pc.hats.SetActive(!Wolf);
      }

      // Cadré plus haut et plus loin pour un loup que pour un villageois.
      Vector3 target = pc.transform.position + Vector3.up * (Wolf ? 1.15f : 1f);
      // The camera pitches down 6° and its yaw follows the player's facing plus Yaw. For example,
      // a player facing 90° with Yaw 180 gives 270°, which puts the camera 3.4 units in front of
      // the player, looking back.
      Quaternion orbit = Quaternion.Euler(6f, pc.transform.eulerAngles.y + Yaw, 0f);
      _camera.transform.position = target - orbit * Vector3.forward * (Wolf ? 4.2f : 3.4f);
      _camera.transform.LookAt(target);

      _camera.enabled = true;
    }

    /// <summary>
    /// Safe to call every frame: it always disables the camera, and does nothing more once no
    /// player is held.
    /// </summary>
    private void Restore()
    {
      if (_camera != null) _camera.enabled = false;
      if (_shown == null) return;

      // Rétabli tel qu'il était : un villageois ou un loup, et non celui que l'aperçu affichait.
      AppearanceHooks.PreviewWolf = false;

      // A despawned network object is not touched; it is simply let go.
      if (_shown.Object != null && _shown.Object.IsValid)
      {
        _shown.UpdateModel(_shown.IsWolf);
        LocalCameraHandler lch = _shown.LocalCameraHandler;
        // Third-person models are hidden again only when the local camera looks through this
        // player, or there is no camera handler. While spectating someone else they are left as
        // they are.
        if (lch == null || lch.PovPlayer == _shown) _shown.ShowThirdPersonModels(false);
      }
      _shown = null;
    }
  }
}
