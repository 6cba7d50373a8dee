using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.Grimoire
{
  /// <summary>
  /// BepInEx reads these constants to identify the plugin. Guid must stay stable, or the config
  /// file and registry entry change.
  /// </summary>
  [BepInPlugin(Guid, Name, Version)]
  public class Plugin : BaseUnityPlugin
  {
    public const string Guid = "lycans.grimoire";
    public const string Name = "Lycans Grimoire";
    public const string Version = "1.1.0";
    public const string Status = "stable"; // Cycle de vie

    private ConfigEntry<KeyCode> _key;
    private GrimoireView _view;
    private bool _cursorHeld;

    private void Awake()
    {
      Log.Use(Logger);
      // When the guard refuses, setup stops before any key is bound or the original panel is
      // replaced.
      if (!DevMode.Guard(this, Name, Status)) return;

      _key = Config.Bind("Général", "Touche", KeyCode.F7, "Ouvrir / fermer le grimoire des règles.");
      // Stored in the config file, so the last chapter survives a restart. Defaults to 0.
      GrimoireView.LastChapter = Config.Bind("Préférences", "DernierChapitre", 0, "Chapitre ouvert à la dernière fermeture.");

      // Le grimoire remplace le panneau de réglages d'origine.
      ModConfigPanel.Replaced = true;

      ModRegistry.Register(Guid, "ui:grimoire");
      Logger.LogInfo($"{Name} {Version} chargé ({_key.Value}).");
    }

    private static bool CanOpen()
    {
      GameManager gm = GameManager.Instance;
      // The grimoire opens only during a running network session. Update closes it when the
      // session stops.
      return gm != null && gm.Runner != null && gm.Runner.IsRunning;
    }

    private void Update()
    {
      bool open = _view != null && _view.IsOpen;

      // Le grimoire capte les touches d'abord : l'Échappement doit d'abord annuler un changement de touche.
      if (open && _view.TickKeyCapture()) return;

      if (Input.GetKeyDown(_key.Value) && CanOpen())
        Toggle(!open);
      else if (open && (Input.GetKeyDown(KeyCode.Escape) || !CanOpen())) Toggle(false);

      // Le curseur se rend au jeu dès que le panneau retombe, Échap compris.
      if (_cursorHeld && (_view == null || !_view.IsOpen))
      {
        _cursorHeld = false;
        CursorControl.Release();
      }
    }

    private void Toggle(bool open)
    {
      if (open && _view == null)
      {
        // Built at first opening. After a failure _view stays null, so a later key press tries
        // again.
        try { _view = GrimoireView.Create(); }
        catch (Exception e)
        {
          Log.Error("[Grimoire] Construction impossible : " + e);
          ModConfigPanel.Replaced = false; // On garde le panneau d'origine.
          return;
        }
      }
      if (_view == null) return;

      _view.Show(open);
      // La souris est libérée à l'ouverture, une seule fois.
      if (open && !_cursorHeld) { _cursorHeld = true; CursorControl.Request(); }
    }
  }
}
