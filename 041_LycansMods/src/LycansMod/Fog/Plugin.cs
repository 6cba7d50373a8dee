/*
 * Sets the game's fog end distance from the time of day, with a separate night range for some
 * roles. Awake binds BepInEx config entries for the default range and for five roles, adds them to
 * the mod config menu, then registers a lighting callback. On each lighting update, that callback
 * scales the hour (0–24) to 0–1 and passes it to GetFog. GetFog picks a day and a night min/max
 * pair, blends between them at dusk and dawn, and then interpolates the distance across the day.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Fog
{
    /// <summary>
    /// Brouillard qui suit le cycle jour/nuit, avec une portée de vue
    /// nocturne propre à chaque rôle.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.fog";
        public const string Name = "Lycans Fog";
        public const string Version = "1.0.2";
        public const string Status = "stable";

        /// <summary>
        /// Priority under which the fog callback is registered with LightingRules.
        /// </summary>
        private const int LightingPriority = 10;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _defaultMin;
        private static ConfigEntry<float> _defaultMax;

        /// <summary>
        /// Filled only by AddRole during Awake and read on each update; a role without an entry
        /// keeps the default range at night.
        /// </summary>
        private static readonly Dictionary<ExtendedRole, RoleFog> Roles = new Dictionary<ExtendedRole, RoleFog>();

        /// <summary>Réglages de brouillard d'un rôle.</summary>
        private sealed class RoleFog
        {
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<float> Min;
            public ConfigEntry<float> Max;
        }

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard fails, Awake returns before any config is bound or callback
            // registered, so the plugin does nothing.
            if (!DevMode.Guard(this, Name, Status)) return;

            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut, comme dans l'ancien modpack.");
            _defaultMin = Config.Bind("Défaut", "Min", 50f, "Distance de brouillard minimale (midi / minuit).");
            _defaultMax = Config.Bind("Défaut", "Max", 200f, "Distance de brouillard maximale.");

            // The menu toggle reads and writes the same _enabled entry that the lighting callback
            // checks.
            ModConfigSection section = ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("world", "Un brouillard qui suit le jour et la nuit, avec une portée de vue propre à chaque rôle.")
                .Wiki("<b>Monde</b> · <b>Difficulté :</b> difficile\nUn <b>brouillard</b> suit le cycle jour/nuit : vue maximale le jour, minimale au cœur de la nuit, puis elle remonte vers l'aube.\n• La nuit, chaque rôle a ses <b>propres distances</b> (loup, Alpha, chasseur, alchimiste, Rat…).\n• Le son n'est pas affecté. La longue-vue reste limitée par le brouillard.", null, null, null, null, null)
                .AddFloat("Défaut min", () => _defaultMin.Value, v => _defaultMin.Value = v, 0f, 500f, null)
                .AddFloat("Défaut max", () => _defaultMax.Value, v => _defaultMax.Value = v, 0f, 500f, null);

            // Each call binds a "Rôle <label>" config section with its own default night range,
            // for example 90–280 for Alpha.
            AddRole(section, ExtendedRole.Alpha, "Alpha", 90f, 280f);
            AddRole(section, ExtendedRole.Alchemist, "Alchimiste", 55f, 210f);
            AddRole(section, ExtendedRole.Rat, "Rat", 45f, 180f);
            AddRole(section, ExtendedRole.Hunter, "Chasseur", 70f, 200f);
            AddRole(section, ExtendedRole.Wolf, "Loup", 80f, 250f);

            ModRegistry.Register(Guid, new[] { "lighting:fog" });
            ModConfigPanel.EnsureInstalled();

            LightingRules.OnUpdate(LightingPriority, Name, ctx =>
            {
                // When disabled, fogEndDistance is left as it is rather than reset. Hour 18
                // becomes 18 / 24 = 0.75.
                if (_enabled.Value)
                    RenderSettings.fogEndDistance = GetFog(ctx.TimeOfDay / 24f);
            });

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        private void AddRole(ModConfigSection section, ExtendedRole role, string label, float min, float max)
        {
            var fog = new RoleFog
            {
                Enabled = Config.Bind("Rôle " + label, "Active", true, ""),
                Min = Config.Bind("Rôle " + label, "Min", min, ""),
                Max = Config.Bind("Rôle " + label, "Max", max, ""),
            };
            // The indexer overwrites an earlier entry for the same role instead of throwing.
            Roles[role] = fog;

            // The menu lambdas capture this fog instance, so edits go straight to the entries
            // GetFog reads.
            section.AddBool(label + " : portée propre", () => fog.Enabled.Value, v => fog.Enabled.Value = v, null)
                .AddFloat(label + " min", () => fog.Min.Value, v => fog.Min.Value = v, 0f, 500f, null)
                .AddFloat(label + " max", () => fog.Max.Value, v => fog.Max.Value = v, 0f, 500f, null);
        }

        /// <summary>
        /// Distance de brouillard pour un moment de la journée (0 à 1).
        /// Les bornes passent de celles du jour à celles du rôle au crépuscule
        /// et reviennent à l'aube ; la distance va du minimum à minuit au
        /// maximum à midi.
        /// </summary>
        private static float GetFog(float time)
        {
            // Out-of-range times are clamped, so hour 25 maps to 1 and gives the minimum distance.
            time = Mathf.Clamp01(time);

            // Night bounds differ from day bounds only for a living local player whose role has an
            // enabled entry.
            Vector2 dayRange = Normalize(_defaultMin.Value, _defaultMax.Value);
            Vector2 nightRange = dayRange;

            PlayerController local = PlayerController.Local;
            if (local != null && !local.IsDead
                && Roles.TryGetValue(ExtendedRoles.Get(local), out RoleFog roleFog) && roleFog.Enabled.Value)
            {
                nightRange = Normalize(roleFog.Min.Value, roleFog.Max.Value);
            }

            Vector2 range;
            // Dusk blends from day to night over 0.833–0.95 and dawn blends back over 0.1–0.25;
            // night holds from 0.95 to 0.1. Example: at 0.89 with day 50–200 and Wolf 80–250,
            // progress is 0.057 / 0.117 ≈ 0.487, giving about 64.6–224.4.
            if (InSegment(time, 0.833f, 0.95f))
                range = Vector2.Lerp(dayRange, nightRange, Progress(time, 0.833f, 0.95f));
            else if (InSegment(time, 0.1f, 0.25f))
                range = Vector2.Lerp(nightRange, dayRange, Progress(time, 0.1f, 0.25f));
            else if (time >= 0.95f || time <= 0.1f)
                range = nightRange;
            else
                range = dayRange;

            // Distance rises linearly from the minimum at 0 to the maximum at 0.5, then falls
            // back. Example: range 50–200 at 0.25 gives 50 + 0.5 × 150 = 125.
            float span = range.y - range.x;
            if (time <= 0.5f)
                return range.x + time / 0.5f * span;
            return range.y - (time - 0.5f) / 0.5f * span;
        }

        /// <summary>Vrai si t est dans le segment, éventuellement à cheval sur minuit.</summary>
        private static bool InSegment(float t, float start, float end)
        {
            if (start < end)
                return t >= start && t <= end;
            return t >= start || t <= end;
        }

        /// <summary>Avancement de t dans le segment, de 0 à 1.</summary>
        private static float Progress(float t, float start, float end)
        {
            // A wrapping segment has length 1 − start + end. Example: start 0.9, end 0.1, t 0.05
            // gives (1 − 0.9 + 0.05) / 0.2 = 0.75.
            if (start < end)
                return (t - start) / (end - start);
            if (t >= start)
                return (t - start) / (1f - start + end);
            return (1f - start + t) / (1f - start + end);
        }

        /// <summary>Bornes positives, le maximum jamais sous le minimum.</summary>
        private static Vector2 Normalize(float min, float max)
        {
            // A negative minimum becomes 0, and a maximum below the minimum is raised to it, so
            // span in GetFog is never negative. Example: min 120, max 80 gives a constant 120.
            min = Mathf.Max(0f, min);
            return new Vector2(min, Mathf.Max(min, max));
        }
    }
}
