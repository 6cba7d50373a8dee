/*
 * Sets up a slowness potion when the plugin loads. It binds three config entries and adds the
 * effect's label in six languages. It then lists the mod and its settings panel, and defines the
 * custom effect with config-driven enabling and duration. Finally it hooks a movement rule that
 * scales a player's speed while the effect is active on them. If the development guard refuses the
 * plugin, none of this is set up.
 */
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.LenteurPotion
{
    /// <summary>Potion de Lenteur : ralentit le buveur pendant la durée de l'effet.</summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.potion.lenteur";
        public const string Name = "Lycans Potion Lenteur";
        public const string Version = "1.0.2";
        public const string Status = "stable";

        private const int MovementPriority = 400;

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<int> _duration;
        private ConfigEntry<int> _slow;

        private void Awake()
        {
            Log.Use(Logger);
            // Returning here skips every step below, so the config fields stay null and neither
            // the effect nor the movement rule is registered.
            if (!DevMode.Guard(this, Name, Status)) return;

            _enabled = Config.Bind("Général", "Active", false,
                "Désactivé par défaut, comme dans l'ancien modpack.");
            _duration = Config.Bind("Général", "DureeSecondes", 12,
                "Durée de l'effet, en secondes.");
            _slow = Config.Bind("Général", "RalentissementPourcent", 30,
                "Vitesse perdue par le buveur, en pourcents (0 à 100).");

            Translations.Add(
                "DUCK_EFFECT_LENTEUR",
                "Lenteur",
                "Slowness",
                "Langsamkeit",
                "Lentitud",
                "Yavaşlık",
                "Lentezza");

            ModRegistry.Register(Guid, new[] { "potion:lenteur" });

            // The getter and setter lambdas let the settings panel read and write the config
            // entries directly; the int bounds match the ranges stated in the descriptions.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("potions", "Le buveur est ralenti.")
                .Wiki("<b>Potion</b> · négative\nLe buveur est <b>ralenti</b> pendant la durée de l'effet (pourcentage réglable).")
                .AddInt("Durée (s)", () => _duration.Value, v => _duration.Value = v, 1, 120)
                .AddInt("Ralentissement (%)", () => _slow.Value, v => _slow.Value = v, 0, 100);
            ModConfigPanel.EnsureInstalled();

            // Enabling and duration are passed as lambdas, so they read the config values at call
            // time instead of the values present at startup.
            CustomEffects.Define(
                "LenteurEffect",
                typeof(LenteurEffect),
                () => _enabled.Value,
                () => _duration.Value);

            MovementRules.Before(MovementPriority, Name, ctx =>
            {
                // The slow is clamped to 0–100 before use: 30 multiplies speed by 0.7, 100 stops
                // the player, and a configured 150 acts as 100.
                if (CustomEffect.IsActiveFor<LenteurEffect>(ctx.Player))
                    ctx.Speed *= 1f - Mathf.Clamp(_slow.Value, 0, 100) / 100f;
            });

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }
    }
}
