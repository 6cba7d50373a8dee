/*
 * Registers a BepInEx plugin that binds the spectre settings, announces itself to the shared mod,
 * config and network registries, and installs the Spectres component on its own game object. Other
 * code reads the settings through the static properties. These return fixed defaults while the
 * entries are unbound and clamp the bound values to ranges.
 */
using System;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.SpectresMod
{
    [BepInEx.BepInPlugin(Guid, Name, Version)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid    = "lycans.spectres";
        public const string Name    = "Lycans Spectres";
        public const string Version = "1.0.1";

        /// <summary>
        /// Passed with Name to DevMode.Guard, whose result decides whether Awake continues.
        /// </summary>
        public const string Status  = "test";

        private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
        private static BepInEx.Configuration.ConfigEntry<int> _count;
        private static BepInEx.Configuration.ConfigEntry<int> _slowPercent;
        private static BepInEx.Configuration.ConfigEntry<int> _slowSeconds;
        private static BepInEx.Configuration.ConfigEntry<int> _paranoiaSeconds;
        private static BepInEx.Configuration.ConfigEntry<int> _echoSeconds;
        private static BepInEx.Configuration.ConfigEntry<int> _cooldown;
        private static BepInEx.Configuration.ConfigEntry<float> _speed;

        /// <summary>
        /// Each property checks its entry for null because Awake may stop before binding; in that
        /// case Enabled is false and the others use the same defaults as the bindings.
        /// </summary>
        public static bool Enabled { get { return _enabled != null && _enabled.Value; } }
        /// <summary>
        /// Count is not clamped here; only the settings panel bounds it to 0-8.
        /// </summary>
        public static int Count { get { return _count == null ? 4 : _count.Value; } }
        /// <summary>Ralentissement subi en traversant (0-95 %).</summary>
        public static float SlowPercent { get { return _slowPercent == null ? 60f : Mathf.Clamp(_slowPercent.Value, 0, 95); } }
        public static float SlowSeconds { get { return _slowSeconds == null ? 5f : Mathf.Max(0, _slowSeconds.Value); } }
        /// <summary>
        /// Paranoia and the cooldown never go below 1 second, while the slow and echo durations may
        /// be 0. For example, a stored -3 reads as 0 for SlowSeconds and 1 for ParanoiaSeconds.
        /// </summary>
        public static float ParanoiaSeconds { get { return _paranoiaSeconds == null ? 10f : Mathf.Max(1, _paranoiaSeconds.Value); } }
        public static float EchoSeconds { get { return _echoSeconds == null ? 8f : Mathf.Max(0, _echoSeconds.Value); } }
        /// <summary>Délai entre deux touchers d'un spectre.</summary>
        public static float Cooldown { get { return _cooldown == null ? 12f : Mathf.Max(1, _cooldown.Value); } }
        /// <summary>
        /// Clamped to 0.2-6 m/s, so a stored 10 reads as 6 and a stored 0 reads as 0.2.
        /// </summary>
        public static float Speed { get { return _speed == null ? 1.4f : Mathf.Clamp(_speed.Value, 0.2f, 6f); } }

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard refuses, nothing is bound or registered and the spectres are never
            // installed.
            if (!DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", true,
                "Spectres par Brume spectrale et Orage maudit (réglages de l'hôte).");
            _count = Config.Bind("Général", "Nombre", 4, "Spectres sur la carte (0-8).");
            _speed = Config.Bind("Général", "Vitesse", 1.4f, "Vitesse des spectres (m/s).");
            _slowPercent = Config.Bind("Traversée", "RalentissementPourcent", 60, "Ralentissement de qui traverse un spectre (%).");
            _slowSeconds = Config.Bind("Traversée", "RalentissementSecondes", 5, "Durée du ralentissement (s).");
            _paranoiaSeconds = Config.Bind("Traversée", "ParanoiaSecondes", 10, "Durée de l'effet Paranoïa (s).");
            _echoSeconds = Config.Bind("Traversée", "EcholocationSecondes", 8, "Durée de l'effet Écholocation (s, 0 : aucun ; mod Potion Écholocation requis).");
            _cooldown = Config.Bind("Traversée", "DélaiSecondes", 12, "Un même joueur n'est touché qu'une fois par ce délai.");
            ModRegistry.Register(Guid, new[] { "world:spectres" });
            // The panel's on/off switch drives the Active entry. Only four entries get panel
            // controls, so speed, slow duration and cooldown change only in the config file.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, (v) => _enabled.Value = v)
                .Chapter("world", "Des spectres errent dans la brume ; les traverser glace le sang.")
                .Wiki("<b>Monde</b> · pack <b>Halloween</b> · avec <b>Lycans Halloween</b>\n" +
                      "Par <b>Brume spectrale</b> et <b>Orage maudit</b>, des <b>spectres</b> " +
                      "errent sur la carte (les mêmes pour tous) et s'approchent parfois des " +
                      "joueurs.\n" +
                      "• On peut <b>passer au travers</b>… mais qui les traverse est <b>fortement " +
                      "ralenti</b> et reçoit l'effet <b>Paranoïa</b> pendant 10 s, et voit quelques " +
                      "secondes le monde en <b>écholocation</b>.")
                .AddInt("Nombre", () => _count.Value, (v) => _count.Value = v, 0, 8)
                .AddInt("Ralentissement (%)", () => _slowPercent.Value, (v) => _slowPercent.Value = v, 0, 95)
                .AddInt("Paranoïa (s)", () => _paranoiaSeconds.Value, (v) => _paranoiaSeconds.Value = v, 1, 60)
                .AddInt("Écholocation (s)", () => _echoSeconds.Value, (v) => _echoSeconds.Value = v, 0, 60);
            ModConfigPanel.EnsureInstalled();
            ModNetworkHub.Register<SpectreState>();
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);

            Spectres.Install(gameObject);

            // This test command also switches Active on, so toggling ForceShow shows spectres even
            // when they were disabled; a second use turns ForceShow off again but leaves Active
            // on.
            AdminCommands.Register("Spectres", "Afficher sans la météo (test)", () => { _enabled.Value = true; Spectres.ForceShow = !Spectres.ForceShow; });
            AdminCommands.Register("Spectres", "Un spectre vient sur moi", Spectres.ComeToMe);

            Logger.LogInfo(string.Format("{0} {1} chargé (actif={2}).", Name, Version, _enabled.Value));
        }

        public Plugin() { }
    }
}
