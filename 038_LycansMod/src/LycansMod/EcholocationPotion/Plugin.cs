/*
 * Loads the echolocation potion mod. Awake sets up logging and returns early unless DevMode.Guard
 * allows the plugin. It then binds three config entries, adds the translations, registers the mod
 * with its config-panel fields, defines the custom effect and installs Echo on the plugin's
 * GameObject. The static config entries are shared with the static Range accessor, so Range falls
 * back to 1 while they are unbound.
 */
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.EcholocationPotion
{
    // Potion « Écholocation » (période d'Halloween) : le buveur ne voit plus rien
    //  (tout est noir) ; chaque son envoie une onde qui dessine le décor en fil de fer.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.potion.echolocation";
        public const string Name = "Lycans Potion Echolocation";
        public const string Version = "1.0.3";
        public const string Status = "test";

        static ConfigEntry<bool> _enabled;
        static ConfigEntry<int> _duration;
        static ConfigEntry<float> _range;

        /// <summary>
        /// Clamps to the same 0.3–3 bounds as the panel field, because the config file itself can
        /// hold any float; for example, a stored 5 yields 3 and 0.1 yields 0.3.
        /// </summary>
        public static float Range => _range == null ? 1f : Mathf.Clamp(_range.Value, 0.3f, 3f);

        void Awake()
        {
            Log.Use(Logger);
            // Returning here leaves all three config entries null, which is why Range checks for
            // null before reading.
            if (!DevMode.Guard(this, Name, Status)) return;

            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut (période d'Halloween).");
            _duration = Config.Bind("Général", "DureeSecondes", 20, "");
            _range = Config.Bind("Général", "PorteeOndes", 1f, "Portée des ondes sonores (1 = normale).");

            Translations.Add("DUCK_EFFECT_ECHOLOCATION", "Écholocation", "Echolocation", "Echoortung",
                             "Ecolocalización", "Ekolokasyon", "Ecolocalizzazione");

            ModRegistry.Register(Guid, "potion:echolocation");
            // The getter and setter lambdas read and write the live config entry, so toggling the
            // mod in the panel changes the bound value directly.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("potions", "Le monde disparaît : seuls les sons le dessinent, en fil de fer.")
                .Wiki("<b>Potion</b> · négative\n" +
                      "Le buveur <b>ne voit plus rien</b> : tout est noir. Chaque <b>son</b> (ses pas, ceux des autres, les voix, les portes, le tonnerre…) envoie une <b>onde</b> qui dessine le décor <b>en fil de fer</b> sur son passage, puis s'éteint.\n" +
                      "• Courir fait de plus grandes ondes que marcher ; accroupi, presque rien.\n" +
                      "• Les autres joueurs n'apparaissent que quand ils font du bruit, ou qu'une onde les touche.\n" +
                      "• Les autres joueurs ne voient rien de particulier.")
                .AddInt("Durée (s)", () => _duration.Value, v => _duration.Value = v, 1, 120)
                .AddFloat("Portée des ondes", () => _range.Value, v => _range.Value = v, 0.3f, 3f);
            ModConfigPanel.EnsureInstalled();

            // The enable and duration lambdas read the config entries each time they are called
            // rather than copying the values once at startup.
            CustomEffects.Define("EcholocationEffect",
                typeof(EcholocationEffect),
                () => _enabled.Value,
                () => _duration.Value);

            Echo.Install(gameObject);

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        // Vrai si l'effet d'écholocation est actif sur ce joueur.
        public static bool Active(PlayerController player)
        {
            // Delegates to the generic CustomEffect check, keyed on the effect type defined here.
            return CustomEffect.IsActiveFor<EcholocationEffect>(player);
        }
    }
}
