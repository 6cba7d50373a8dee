/*
 * Runs a shared weather mode: at each day/night switch the server picks a weather type by weighted
 * random draw and writes it into a networked WeatherState, which is the single source the other
 * hooks read. Awake binds every config entry, then registers callbacks on the lighting,
 * night-change, game-state, movement, action and audio buses, so none of them runs before Awake
 * has set the statics they use. Other mods reach the weather through WeatherHooks: they can force
 * a type at once, or park it in _pending until the next day/night change consumes it. Update runs
 * two lightning timers: a local preview loop, and a real burst that only the state authority
 * broadcasts.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.Weather
{
    /// <summary>
    /// Météo des cartes Lycans.
    ///
    /// La météo change chaque journée et chaque nuit (tirage au hasard pondéré), identique pour
    /// tout le monde (tirée par l'hôte dans un WeatherState networké). Ici : teinte du ciel et
    /// lumière (LightingRules), les pas qui font le bruit de la neige dès qu'il y en a, un éclair
    /// de temps en temps, et un ralentissement selon la météo.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.weather";
        public const string Name = "Lycans Weather";
        public const string Version = "1.0.4";
        public const string Status = "test";

        /// <summary>
        /// Priorities passed to the lighting, night-change, movement and flat-ambient registrations
        /// below; each one only matters within its own bus.
        /// </summary>
        private const int LightingPriority = 40;
        private const int NightPriority = 20;
        private const int MovementPriority = 310;
        private const int AmbientPriority = 30;
        /// <summary>
        /// The same name registers the lightning handler and is used in the broadcast, so both
        /// sides must keep it identical.
        /// </summary>
        private const string LightningAction = "weather.lightning";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _autoRoll;
        private static ConfigEntry<bool> _rollNight;
        private static ConfigEntry<int> _filters;
        private static ConfigEntry<int> _filtersMeeting;
        private static ConfigEntry<int> _clear;
        private static ConfigEntry<int> _cloudy;
        private static ConfigEntry<int> _rain;
        private static ConfigEntry<int> _storm;
        private static ConfigEntry<int> _fog;
        private static ConfigEntry<int> _snow;
        private static ConfigEntry<float> _transition;
        private static ConfigEntry<int> _snowStepThreshold;

        /// <summary>
        /// Count of snow footstep clips; the replacement name ends in a number from 1 up to this
        /// count, inclusive.
        /// </summary>
        private const int SnowStepVariants = 6;

        private static WeatherRenderer _renderer;
        /// <summary>
        /// Time.time of the next real lightning burst. A value of 0 means nothing is scheduled, so
        /// the next eligible Update first picks a random delay instead of firing at once.
        /// </summary>
        private float _nextLightning;
        private ConfigEntry<float> _debug;

        /// <summary>
        /// Time.time of the next preview flash. A value of 0 means the preview loop has just
        /// started, so its first pass only schedules.
        /// </summary>
        private float _nextPreviewLightning;
        /// <summary>
        /// Weather id requested through WeatherHooks for the next day/night change, or -1 when
        /// nothing is waiting.
        /// </summary>
        private static int _pending = -1;

        /// <summary>Force des filtres de couleur de la météo (0..1).</summary>
        internal static float Filters => _filters == null ? 0.5f : Mathf.Clamp(_filters.Value, 0, 100) / 100f;

        /// <summary>
        /// Share of the filters kept during a meeting, taken from the percentage setting clamped to
        /// 0..100; 0.3 is used while the entry is unbound. Example: 30 gives 0.3, and 150 gives 1.
        /// </summary>
        internal static float FiltersMeeting
            => _filtersMeeting == null ? 0.3f : Mathf.Clamp(_filtersMeeting.Value, 0, 100) / 100f;

        /// <summary>
        /// Looked up again on every access; it is null while there is no carrier or no WeatherState
        /// on it, so every caller checks for null.
        /// </summary>
        private static WeatherState State
            => ModNetworkHub.Carrier?.GetComponent<WeatherState>();

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard refuses, nothing below runs: no config is bound, no hook is
            // registered and no renderer is added.
            if (!DevMode.Guard(this, Name, Status)) return;

            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut (période d'Halloween).");
            _autoRoll = Config.Bind("Général", "TirageChaqueMatin", true, "");
            _rollNight = Config.Bind("Général", "TirageChaqueNuit", true,
                "Nouvelle météo aussi à la tombée de la nuit.");
            _transition = Config.Bind("Général", "TransitionSecondes", 8f,
                "Durée du passage d'une météo à l'autre.");
            _debug = Config.Bind("Debug", "JournalSecondes", 0f,
                "Toutes les N secondes, toutes les valeurs de la météo dans la console (0 = coupé).");
            // Copied once here and again on every change, so the renderer's debug interval follows
            // the setting while the game runs.
            WeatherRenderer.DebugInterval = _debug.Value;
            _debug.SettingChanged += (_, __) => WeatherRenderer.DebugInterval = _debug.Value;

            _snowStepThreshold = Config.Bind("Général", "SeuilPasNeigePourcent", 35,
                "Couverture neigeuse à partir de laquelle les pas font le bruit de la neige.");
            _filters = Config.Bind("Image", "IntensiteFiltresPourcent", 50,
                "Force des filtres de couleur de la météo (teintes, saturation, exposition, " +
                "vignette) : 100 = pleine force.");
            _filtersMeeting = Config.Bind("Image", "IntensiteMeetingPourcent", 30,
                "Pendant un meeting, part des filtres gardée (pour y voir clair).");
            _clear = Config.Bind("Poids", "Clair", 35, "");
            _cloudy = Config.Bind("Poids", "Nuageux", 20, "");
            _rain = Config.Bind("Poids", "Pluie", 15, "");
            _storm = Config.Bind("Poids", "Orage", 8, "");
            _fog = Config.Bind("Poids", "Brouillard", 12, "");
            _snow = Config.Bind("Poids", "Neige", 10, "");

            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            ModRegistry.Register(Guid, "lighting:weather");

            // The panel's getters and setters read and write the same ConfigEntry objects, so
            // panel edits and config-file values stay one value.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("world",
                    "Une météo différente chaque jour et chaque nuit : clair, nuageux, pluie, orage, " +
                    "brouillard ou neige.")
                .Wiki("<b>Monde</b>\nChaque <b>jour</b> et chaque <b>nuit</b>, une <b>météo</b> est " +
                      "tirée au hasard, la même pour tous : clair, nuageux, pluie, orage (éclairs et " +
                      "tonnerre), brouillard ou neige.\n• La lumière, le ciel et le brouillard " +
                      "changent ; pluie et neige tombent autour de toi (pas dans les maisons).\n• Pluie, " +
                      "orage et neige ralentissent.")
                .AddBool("Tirage chaque matin", () => _autoRoll.Value, v => _autoRoll.Value = v)
                .AddBool("Tirage chaque nuit", () => _rollNight.Value, v => _rollNight.Value = v,
                    "Nouvelle météo aussi à la tombée de la nuit.")
                .AddFloat("Transition (s)", () => _transition.Value, v => _transition.Value = v,
                    0.5f, 30f, "Durée du passage d'une météo à l'autre.")
                .AddInt("Pas dans la neige dès (%)", () => _snowStepThreshold.Value,
                    v => _snowStepThreshold.Value = v, 0, 100,
                    "Couverture neigeuse à partir de laquelle les pas font le bruit de la neige.")
                .AddInt("Intensité des filtres (%)", () => _filters.Value, v => _filters.Value = v,
                    0, 100, "Teintes, saturation, exposition et vignette de la météo " +
                             "(100 = pleine force).")
                .AddInt("Intensité en meeting (%)", () => _filtersMeeting.Value,
                    v => _filtersMeeting.Value = v, 0, 100,
                    "Part des filtres gardée pendant un meeting, pour y voir clair.")
                .AddInt("Poids clair", () => _clear.Value, v => _clear.Value = v, 0, 100)
                .AddInt("Poids nuageux", () => _cloudy.Value, v => _cloudy.Value = v, 0, 100)
                .AddInt("Poids pluie", () => _rain.Value, v => _rain.Value = v, 0, 100)
                .AddInt("Poids orage", () => _storm.Value, v => _storm.Value = v, 0, 100)
                .AddInt("Poids brouillard", () => _fog.Value, v => _fog.Value = v, 0, 100)
                .AddInt("Poids neige", () => _snow.Value, v => _snow.Value = v, 0, 100);
            ModConfigPanel.EnsureInstalled();

            // Registers the state type with the hub, so that State can find a WeatherState on the
            // carrier.
            ModNetworkHub.Register<WeatherState>();
            WeatherPresets.Load();
            WeatherVolume.Install();
            _renderer = gameObject.AddComponent<WeatherRenderer>();

            // La teinte circule dans le bus de lumière.
            LightingRules.OnUpdate(LightingPriority, Name, ctx =>
            {
                var state = State;
                var preview = WeatherPresets.Preview;
                // A preview overrides the networked type and counts as active even when the state
                // is off or missing. With neither, the renderer gets Clear, marked inactive.
                bool active = preview.HasValue || (state != null && state.Enabled);
                var type = preview ?? (state != null ? (WeatherType)state.Type : WeatherType.Clear);
                _renderer.Apply(ctx.Manager, type, active, _transition.Value);
            });

            // Au passage du jour à la nuit (et inversement) : l'hôte tire la nouvelle météo,
            // la même pour tout le monde.
            LightingRules.OnNightChanged(NightPriority, Name, ctx =>
            {
                var state = State;
                // Only the server draws; other players get the result through the networked state.
                if (!ctx.IsServer || state == null) return;

                // Une météo demandée passe avant le tirage.
                if (_pending >= 0 && (!IsNightOnly(_pending) || ctx.IsNightTime))
                {
                    int pending = _pending;
                    _pending = -1;
                    _enabled.Value = true;
                    state.Enabled = true;
                    SetWeather((WeatherType)pending);
                    return;
                }

                // A draw needs the mod on and the morning draw on, and at nightfall it also needs
                // the night draw. Example: with TirageChaqueNuit off, dawn draws, but dusk keeps
                // the day's weather.
                bool roll = _enabled.Value && _autoRoll.Value && (!ctx.IsNightTime || _rollNight.Value);

                // Le jour levé, les météos de la nuit repassent au clair.
                if (!ctx.IsNightTime && IsNightOnly(state.Type) && !roll)
                {
                    SetWeather(WeatherType.Clear);
                    return;
                }

                if (roll)
                {
                    SetWeather(Roll(ctx.IsNightTime));
                }
            });

            // Publishes three callbacks. The first returns the current type id, or -1 when the
            // state is missing or off. The second forces a type at once. The third only stores the
            // id and turns the mod on, so the id is used at the next day/night change.
            WeatherHooks.Publish(
                () => State != null && State.Enabled ? State.Type : -1,
                id => ForceWeather((WeatherType)id),
                id =>
                {
                    _pending = id;
                    _enabled.Value = true;
                });

            // De retour au lobby, le sol est nettoyé.
            GameStateRules.AfterEnter(GameState.EGameState.Pregame, 115, Name,
                _ => _renderer.ClearGround());

            // Asks for flat ambient lighting whenever the renderer's night darkness is above 0.05.
            LightingRules.ForceFlatAmbient(AmbientPriority, Name, _ => WeatherRenderer.NightDarkness > 0.05f);

            // The broadcast delay arrives in milliseconds and the renderer takes seconds.
            ActionRequests.Register(LightningAction,
                (_, delayMs, __) => _renderer.Lightning(delayMs / 1000f));

            MovementRules.Before(MovementPriority, Name, ctx =>
            {
                var state = State;
                if (state != null && state.Enabled)
                {
                    // The preset's "speed" value is a signed percentage added to a factor of 1.
                    // Example: -15 multiplies speed by 0.85.
                    ctx.Speed *= 1f + WeatherPresets.Get((WeatherType)state.Type, "speed") / 100f;
                }
            });

            // Les pas font le bruit de la neige dès qu'il y en a assez.
            On.AudioManager.PlayAndFollow += (orig, clip, target, mixer, maxDistance, volume) =>
            {
                // The threshold is floored at 1%, so a setting of 0 still needs some snow on the
                // ground. Clips containing "_WOOD" keep their own sound. Example: threshold 35 and
                // SnowAmount 0.4 give 40 ≥ 35, so the step is swapped.
                if (WeatherGround.SnowAmount * 100f >= Mathf.Max(1, _snowStepThreshold.Value)
                    && clip != null && clip.StartsWith("FOOTSTEP")
                    && !clip.Contains("_WOOD"))
                {
                    // The int Random.Range excludes its maximum, so this picks a variant from 1 to
                    // SnowStepVariants.
                    clip = "WEATHER_SNOWSTEP_" + UnityEngine.Random.Range(1, SnowStepVariants + 1);
                }
                orig(clip, target, mixer, maxDistance, volume);
            };

            // Météo forçable par l'admin depuis le menu Admin.
            foreach (WeatherType type in Enum.GetValues(typeof(WeatherType)))
            {
                // Copied into a local so that each admin command's lambda captures its own type.
                var forced = type;
                AdminCommands.Register("Météo", Label(forced), () => ForceWeather(forced));
            }

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        /// <summary>Éclairs : aperçu local, rafale réelle diffusée par l'hôte.</summary>
        private void Update()
        {
            var preview = WeatherPresets.Preview;
            // Preview lightning runs locally, whatever the network state holds. Gaps are random
            // between 40% and 160% of the preset's base. Example: a base of 20 gives gaps of 8 to
            // 32 seconds.
            float previewBase = preview.HasValue ? WeatherPresets.Get(preview.Value, "lightning") : 0f;
            if (previewBase > 0f && Time.time >= _nextPreviewLightning)
            {
                // Skipped while the timer is still 0, so a preview that has just started only
                // schedules its first flash.
                if (_nextPreviewLightning > 0f)
                {
                    _renderer.Lightning(UnityEngine.Random.Range(0.4f, 3.5f));
                }
                _nextPreviewLightning = Time.time + UnityEngine.Random.Range(previewBase * 0.4f, previewBase * 1.6f);
            }
            else if (previewBase <= 0f)
            {
                // Resetting to 0 makes the next preview start over with a schedule-only pass.
                _nextPreviewLightning = 0f;
            }

            var state = State;
            // Only the state authority goes on, so each real burst is drawn once and sent to
            // everyone.
            if (state == null || !state.Object.HasStateAuthority) return;

            // Copies the local setting into the networked state every frame, so toggling the mod
            // on the authority switches weather for all players.
            state.Enabled = _enabled.Value;
            float baseSeconds = state.Enabled
                ? WeatherPresets.Get((WeatherType)state.Type, "lightning")
                : 0f;
            var player = PlayerController.Local;
            if (baseSeconds <= 0f || player == null || GameManager.State.Current == GameState.EGameState.Pregame)
            {
                // Cleared so that, once lightning is possible again, the first flash waits a full
                // random delay.
                _nextLightning = 0f;
                return;
            }
            if (_nextLightning <= 0f)
            {
                _nextLightning = Time.time + UnityEngine.Random.Range(baseSeconds * 0.4f, baseSeconds * 1.6f);
            }
            if (Time.time < _nextLightning) return;

            _nextLightning = Time.time + UnityEngine.Random.Range(baseSeconds * 0.4f, baseSeconds * 1.6f);
            // Sends a random delay of 400 to 3499 ms, close to the 0.4 to 3.5 seconds used by the
            // preview.
            ActionRequests.Broadcast(LightningAction, player,
                UnityEngine.Random.Range(400, 3500), default);
        }

        private static bool IsNightOnly(int type)
        {
            // Only ids from 100 up can be night-only. They are flagged by a boolean "nightOnly" in
            // their extra data, and a missing or non-boolean flag counts as false.
            return type >= 100 && WeatherPresets.Extra(type)?["nightOnly"] is bool nightOnly
                && nightOnly;
        }

        /// <summary>Tirage pondéré : météos de base + météos enregistrées ; celles de nuit seulement le soir.</summary>
        private static WeatherType Roll(bool night)
        {
            // The types and weights lists stay aligned by index; registered weathers are appended
            // to both in the same order.
            var types = new List<WeatherType>
            {
                WeatherType.Clear, WeatherType.Cloudy, WeatherType.Rain,
                WeatherType.Storm, WeatherType.Fog, WeatherType.Snow
            };
            var weights = new List<int>
            {
                _clear.Value, _cloudy.Value, _rain.Value, _storm.Value, _fog.Value, _snow.Value
            };

            foreach (object entry in WeatherHooks.Registry())
            {
                // Skips entries that are not Hashtables or lack an int id. A missing weight
                // function gives a weight of 0. Night-only entries join only a night draw.
                if (!(entry is System.Collections.Hashtable h)) continue;
                if (!(h["id"] is int id)) continue;
                if (!night && IsNightOnly(id)) continue;
                types.Add((WeatherType)id);
                weights.Add(h["weight"] is System.Func<int> weightOf ? weightOf() : 0);
            }

            // La saison module le poids de chaque météo : à 0 elle ne tombe jamais,
            // comme le reste. Les poids de base, eux, ne changent pas.
            for (int i = 0; i < weights.Count; i++)
            {
                // Clamps negative weights to 0, then scales each weight by its season factor times
                // 100 before rounding, so fractional factors keep their precision. Example: weight
                // 15 with factor 0.5 becomes 750.
                weights[i] = Mathf.RoundToInt(
                    Mathf.Max(0, weights[i]) * SeasonHooks.WeatherWeight((int)types[i]) * 100f);
            }

            int total = 0;
            foreach (int w in weights)
            {
                total += Mathf.Max(0, w);
            }
            // When every weight comes out as 0, the draw falls back to Clear.
            if (total <= 0) return WeatherType.Clear;

            // pick lies in 0..total-1. Subtracting the weights in order stops in the entry whose
            // slice holds it. Example: weights 35, 20, 15 and pick 40 go 40→5→-15, which selects
            // Cloudy.
            int pick = UnityEngine.Random.Range(0, total);
            for (int i = 0; i < types.Count; i++)
            {
                pick -= Mathf.Max(0, weights[i]);
                if (pick < 0) return types[i];
            }
            return WeatherType.Clear;
        }

        private static void SetWeather(WeatherType type)
        {
            var state = State;
            if (state == null) return;
            state.Type = (int)type;
            state.Profile = (int)type;
            Log.Info($"[Weather] Nouvelle météo : {Label(type)}.");
        }

        private static string Label(WeatherType type)
        {
            switch (type)
            {
                case WeatherType.Clear: return "Clair";
                case WeatherType.Cloudy: return "Nuageux";
                case WeatherType.Rain: return "Pluie";
                case WeatherType.Storm: return "Orage";
                case WeatherType.Fog: return "Brouillard";
                case WeatherType.Snow: return "Neige";
                // Registered weathers take their label from their extra data; otherwise the enum
                // name is used, which is the plain number for an id with no named member.
                default: return WeatherPresets.Extra((int)type)?["label"] as string ?? type.ToString();
            }
        }

        /// <summary>Bouton admin : la météo passe tout de suite, sur tout le monde.</summary>
        private static void ForceWeather(WeatherType type)
        {
            var state = State;
            if (state == null) return;
            // Both the config and the state are switched on, because the authority's Update copies
            // the config value into the state each frame.
            _enabled.Value = true;
            state.Enabled = true;
            SetWeather(type);
            Log.Info($"[Weather] Météo imposée par l'admin : {Label(type)}.");
        }
    }
}
