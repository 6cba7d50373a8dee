using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.SomnambulePotion
{
    /// <summary>Somnambulisme. La potion rend le buveur somnambule : pendant quelques
    /// secondes son personnage <b>avance tout seul</b>, dans une direction au hasard, et une
    /// nouvelle direction lui est tirée à intervalles réguliers.
    ///
    /// Le mouvement passe par <see cref="MovementRules"/> : le personnage est seulement
    /// conduit, comme si sa manette forçait une direction.</summary>
    [BepInPlugin("lycans.potion.somnambule", "Lycans Potion Somnambule", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.potion.somnambule";
        public const string Name = "Lycans Potion Somnambule";
        public const string Version = "1.0.0";

        public const string Status = "stable";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _duration;
        /// <summary>
        /// Order among MovementRules steps registered by other mods.
        /// </summary>
        private const int MovementPriority = 15;
        private static ConfigEntry<float> _period;
        private static ConfigEntry<float> _walk;

        private void Awake()
        {
            Log.Use(Logger);
            // DevMode.Guard avant tout : s'il refuse, le mod ne s'installe pas.
            if (!DevMode.Guard(this, Name, Status))
                return;

            // Config is bound after the guard, so a refused mod leaves these fields null.
            _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (nouvelle potion).");
            _duration = Config.Bind("Général", "DureeSecondes", 20, "");
            _period = Config.Bind("Général", "IntervalleSecondes", 6f, "Temps entre deux crises de somnambulisme.");
            _walk = Config.Bind("Général", "MarcheSecondes", 2f, "Durée de la marche forcée.");

            Translations.Add("DUCK_EFFECT_SOMNAMBULE", "Somnambule", "Sleepwalker",
                "Schlafwandler", "Sonámbulo", "Uyurgezer", "Sonnambulo");

            ModRegistry.Register(Guid, "potion:somnambule");
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("potions", "Le buveur avance tout seul de temps en temps.")
                .Wiki("<b>Potion</b> · négative\nPendant l'effet, le personnage du buveur <b>avance tout seul</b> dans une direction au hasard, quelques secondes, à intervalles réguliers.\n• Intervalle et durée de la marche réglables.")
                .AddInt("Durée (s)", () => _duration.Value, v => _duration.Value = v, 1, 120)
                .AddFloat("Intervalle (s)", () => _period.Value, v => _period.Value = v, 2f, 30f,
                    "Temps entre deux crises de somnambulisme.")
                .AddFloat("Marche forcée (s)", () => _walk.Value, v => _walk.Value = v, 0.5f, 10f,
                    "Durée pendant laquelle le personnage avance tout seul.");
            ModConfigPanel.EnsureInstalled();

            // Enabled flag and duration are read through delegates, so settings changes apply
            // without a restart.
            CustomEffects.Define("SomnambuleEffect", typeof(SomnambuleEffect),
                () => _enabled.Value, () => _duration.Value);
            MovementRules.Before(MovementPriority, Name, ctx =>
            {
                var player = ctx.Player;
                // Without a runner there is no shared clock, so the input is left untouched.
                if (player.Runner == null || !Active(player))
                    return;

                // On tire une direction par palier d'intervalle, tous les joueurs à la
                // même seconde, sur l'horloge de Fusion : la marche forcée occupe le
                // début de chaque palier.
                float t = player.Runner.Tick.Raw * player.Runner.DeltaTime;
                // Floored at 1 s to prevent division by a tiny or zero period, even if the config
                // is edited below the menu's 2 s.
                float periodLength = Mathf.Max(1f, _period.Value);
                // Example: tick time 13.5 s with a 6 s period gives slot 2, entered at 12 s; with
                // 2 s of walking it is driven until 14 s.
                int slot = Mathf.FloorToInt(t / periodLength);
                // Walking is capped at the period, so a walk setting longer than it means walking
                // the whole time.
                if (t - slot * periodLength > Mathf.Min(_walk.Value, periodLength))
                    return;

                // Hash du palier et du numéro du buveur : une direction stable pour tout
                // le monde, mais différente d'un joueur à l'autre.
                float angle = Hash(slot * 31 + player.Index) * Mathf.PI * 2f;
                // A unit vector: the character is driven at full stick in that direction.
                ctx.X = Mathf.Cos(angle);
                ctx.Y = Mathf.Sin(angle);
            });

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        /// <summary>Vrai si un effet somnambule vise ce joueur et court encore.</summary>
        private static bool Active(PlayerController player) =>
            CustomEffect.IsActiveFor<SomnambuleEffect>(player);

        /// <summary>Mélange un entier vers [0, 1[.</summary>
        private static float Hash(int n)
        {
            unchecked
            {
                // Integer multiply and xor-shift mixing; unchecked lets the products wrap.
                uint h = (uint)n * 0x9E3779B1u;
                h = (h ^ (h >> 15)) * 0x85EBCA77u;
                // Keeps 24 bits and divides by 2^24, so the result stays in [0, 1) with float
                // precision.
                return ((h ^ (h >> 13)) & 0xFFFFFF) / (float)0x1000000;
            }
        }
    }

    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.SomnambulePotion";
        public const string PLUGIN_NAME = "LycansMod.SomnambulePotion";
        /// <summary>
        /// Version follows Plugin; GUID and name here differ from the ones passed to BepInPlugin.
        /// </summary>
        public const string PLUGIN_VERSION = Plugin.Version;
    }
}
