/*
 * Boots the achievements mod under BepInEx. Awake binds the settings, loads the embedded sounds
 * and the achievement catalogue, then loads the local profile and evaluates it silently. It then
 * installs the toast, tracker and profile-sharing components and opens two entry points through
 * which other mods report achievements. Update opens and closes the window with the configured
 * key, but only while a network runner is running. It also closes the window on Escape or when the
 * session stops, and hands the cursor back once the window is closed. The static settings fall
 * back to defaults while their config entries are still null.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.AchievementsMod
{
    /// <summary>
    /// Point d'entrée du grimoire des succès : configuration, profil local,
    /// suivi des succès et partage des profils entre joueurs.
    /// </summary>
    [BepInPlugin("lycans.achievements", "Lycans Achievements", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.achievements";
        public const string Name = "Lycans Achievements";
        public const string Version = "1.0.0";
        public const string Status = "test";

        private static ConfigEntry<KeyCode> _key;
        private static ConfigEntry<bool> _sound;
        private static ConfigEntry<bool> _notifications;
        private static ConfigEntry<bool> _recap;
        private static ConfigEntry<float> _volume;
        private static View _view;
        private static bool _cursorHeld;

        /// <summary>
        /// A null entry means Awake has not bound the config, so notifications and the recap
        /// default to on rather than off.
        /// </summary>
        public static bool NotificationsOn => _notifications == null || _notifications.Value;
        public static bool RecapOn => _recap == null || _recap.Value;

        /// <summary>Touche réelle — lue par les cartes pour l'indiquer à l'utilisateur.</summary>
        public static string KeyName => _key == null ? "F4" : _key.Value.ToString();

        private void Awake()
        {
            Log.Use(Logger);
            // A false guard result stops initialisation here, leaving every config entry null,
            // which is why the static accessors test for null.
            if (!DevMode.Guard(this, Name, Status)) return;

            _key = Config.Bind("Général", "Touche", KeyCode.F4, "Ouvrir / fermer le grimoire des succès.");
            _sound = Config.Bind("Notifications", "Son", true, "Jouer un son (selon la rareté) à chaque succès débloqué.");
            _volume = Config.Bind("Notifications", "Volume", 0.7f, new ConfigDescription("Volume des sons de succès.", new AcceptableValueRange<float>(0f, 1f)));
            _notifications = Config.Bind("Notifications", "Cartes", true, "Afficher une carte (en haut à droite) pour chaque succès débloqué.");
            _recap = Config.Bind("Notifications", "Récapitulatif", true, "Afficher le récapitulatif « Hauts faits de la partie » en fin de partie.");

            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            Defs.RegisterAll();
            Zones.Install(gameObject);

            // The order matters: the catalogue must be registered before the profile is evaluated
            // against it, and the evaluation runs silently and before Toasts.Install.
            Registry.Profile = Profile.Load();
            // Migration : les « hats_worn » stockaient l'index silhouette ; ce sont des ids désormais.
            Registry.Profile.SetOf("hats_worn").RemoveAll(v => v.Length > 0 && char.IsDigit(v[0]));
            Registry.EvaluateAll(silent: true);
            Toasts.Install();
            Tracker.Install(gameObject);
            ProfileShare.Install(gameObject);

            // Les autres mods publient leurs succès par requête d'action ou via l'API partagée.
            ActionRequests.Register("achievements.report", (actor, hash, pos) =>
            {
                // Only the local player's own requests are applied, so a report raised by another
                // client never unlocks anything here; pos.x carries the reported value, truncated
                // to long.
                if (actor == null || actor != PlayerController.Local) return;
                if (Registry.TryResolve(hash, out var id, out var mod))
                    Registry.Apply(id, mod, null, (long)pos.x);
            });
            // The same Registry.Apply backs the shared API, so both report paths unlock through
            // one method.
            Achievements.Publish(Registry.Apply);
            ModRegistry.Register(Guid, new[] { "ui:achievements" });

            Registry.Totals(out var done, out var total);
            Logger.LogInfo($"{Name} {Version} chargé ({_key.Value}) : {Registry.Defs.Count} succès, profil {done}/{total}.");
        }

        private static bool CanOpen()
        {
            var gm = GameManager.Instance;
            // Update uses this both to allow opening and to force the window closed once the
            // runner stops.
            return gm != null && gm.Runner != null && gm.Runner.IsRunning;
        }

        private void Update()
        {
            var open = _view != null && _view.IsOpen;
            if (Input.GetKeyDown(_key.Value) && CanOpen()) Toggle(!open);
            else if (open && (Input.GetKeyDown(KeyCode.Escape) || !CanOpen())) Toggle(false);

            // The release happens whenever the view is no longer open, whoever closed it, and
            // pairs with the single Request made in Toggle.
            if (_cursorHeld && (_view == null || !_view.IsOpen))
            {
                _cursorHeld = false;
                CursorControl.Release();
            }
        }

        private void OnApplicationQuit() => Registry.Tick(true);

        public static void Toggle(bool open)
        {
            // The window is built lazily on the first open; if construction throws, _view stays
            // null and the next open tries again.
            if (open && _view == null)
            {
                try { _view = View.Create(); }
                catch (System.Exception ex) { Log.Error("[Achievements] Construction de la fenêtre impossible : " + ex); return; }
            }
            if (_view == null) return;
            try { _view.Show(open); }
            catch (System.Exception ex) { Log.Error("[Achievements] Affichage impossible : " + ex); }
            // _cursorHeld keeps CursorControl.Request to one call per opening, matched by one
            // Release in Update.
            if (open && !_cursorHeld)
            {
                _cursorHeld = true;
                CursorControl.Request();
            }
        }

        public static void PlaySound(string clip, float volume = 1f)
        {
            if (_sound == null || !_sound.Value) return;
            // The effective volume is the argument times the configured volume, e.g. 0.5 × 0.7 =
            // 0.35; playback errors are swallowed.
            try { AudioManager.Play(clip, AudioManager.MixerTarget.UI, volume * (_volume != null ? _volume.Value : 0.7f), 1f); }
            catch { }
        }
    }
}
