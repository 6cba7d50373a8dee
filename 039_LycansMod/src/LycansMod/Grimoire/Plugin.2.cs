using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Grimoire
{
    /// <summary>
    /// Un livre abordable : on l'ouvre et on lit les règles en langage courant,
    /// par secteur, avec les icônes du jeu — plus son contenu 1/0 modifiable en
    /// direct.
    ///
    /// Pensé pour le village : un débutant ouvre le grimoire avant la partie et
    /// n'a plus à demander comment marche le visionnage, la désignation ou le
    /// langage des oiseaux. Le chapitre s'ouvre à la dernière page lue.
    ///
    /// Ce mod ne définit aucun réglage de partie : ses pages lisent les cases
    /// des autres mods (présentes seulement si ils sont installés) et y
    /// renvoient par un clic — il agit donc sur la vraie config, règles alignées
    /// — ou changent de langue pour tout le village.
    ///
    /// F9 ou Échap pour fermer.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid    = "lycans.grimoire";
        public const string Name    = "Lycans Grimoire";
        public const string Version = "1.0.5";
        public const string Status  = "stable";

        private ConfigEntry<KeyCode> _key;

        private GrimoireView _view;
        /// <summary>Vrai pendant qu'on a pris la main sur le curseur.</summary>
        private bool _cursorHeld;

        private void Awake()
        {
            // The shared logger is set up first, so everything after it, the guard included, can
            // log through this plugin.
            Log.Use(Logger);
            // Coupe-circuit : un mod en chantier ne doit pas toucher le jeu —
            // il ne s'active que pour ceux qui participent aux tests.
            if (!DevMode.Guard(this, Name, Status)) return;

            _key = Config.Bind("Général", "Touche", KeyCode.F9,
                "Ouvrir / fermer le grimoire des règles.");
            // Bound here so the view opens on the chapter saved at the last close.
            GrimoireView.LastChapter = Config.Bind("Préférences", "DernierChapitre", 0,
                "Chapitre ouvert à la dernière fermeture.");

            // Grimoire = menu simple : il remplace le « Lycans Settings » quand les
            // deux sont là, pour ne pas offrir deux menus de mods. Le Settings le lit
            // et retire son bouton.
            ModConfigPanel.Replaced = true;

            ModRegistry.Register(Guid, "ui:grimoire");

            Logger.LogInfo($"{Name} {Version} chargé ({_key.Value}).");
        }

        /// <summary>
        /// On n'ouvre que pendant une partie : le livre décrit ses règles,
        /// il n'a rien à apprendre au menu.
        /// </summary>
        private static bool CanOpen()
        {
            GameManager game = GameManager.Instance;
            return game != null && game.Runner != null && game.Runner.IsRunning;
        }

        private void Update()
        {
            // Open state is read once, before any key handling changes it this frame.
            bool open = _view != null && _view.IsOpen;

            if (Input.GetKeyDown(_key.Value))
            {
                // The hotkey opens only during a running match. It can always close a book left
                // open.
                if (CanOpen()) Toggle(!open);
                else if (open) Toggle(false);
            }
            else if (open && (Input.GetKeyDown(KeyCode.Escape) || !CanOpen()))
            {
                // Escape closes the book, and so does the match stopping while it is open.
                Toggle(false);
            }

            // Le livre est fermé : on rend le curseur,
            // pour ne jamais condamner la main au menu principal.
            if (_cursorHeld && (_view == null || !_view.IsOpen))
            {
                // The cursor is released once, on the first frame the book is seen closed.
                _cursorHeld = false;
                CursorControl.Release();
            }
        }

        private void Toggle(bool open)
        {
            // The view is built lazily, on the first open only.
            if (open && _view == null)
            {
                try
                {
                    _view = GrimoireView.Create();
                }
                catch (System.Exception ex)
                {
                    Log.Error($"[Grimoire] Construction impossible : {ex}");
                    // The book failed to build, so the Settings menu keeps its button.
                    ModConfigPanel.Replaced = false;
                    return;
                }
            }
            // Closing before the view was ever built does nothing.
            if (_view == null) return;

            _view.Show(open);

            // Un livre ouvert rend la main. On maintient la demande tant qu'il est là,
            // pour repasser derrière un éventuel « Apparence des roles » à sa fermeture.
            if (open && !_cursorHeld)
            {
                // The request is made once while the book is held. Update releases it.
                _cursorHeld = true;
                CursorControl.Request();
            }
        }
    }
}
