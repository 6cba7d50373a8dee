/*
 * Entry point of the weather plugin. It binds the settings, exposes them in the shared mod panel
 * and registers hooks with the lighting, game-state, movement, audio and admin systems. The chosen
 * weather lives in the networked WeatherState. At each day/night change, the server applies a
 * pending forced weather, rolls a weighted one, or clears a night-only weather at daybreak. Every
 * lighting update hands the panel preview, or else that state, to WeatherRenderer. Movement and
 * footstep hooks read the same state. Update keeps the state's Enabled flag in step with the
 * setting and, on the authority, schedules lightning that is broadcast to all clients.
 */
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using System.Collections;
using UnityEngine;

namespace LycansMod.Weather
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.weather", Name = "Lycans Weather", Version = "1.1.0";
        /// <summary>
        /// Passed to DevMode.Guard. When it returns false, Awake stops before anything is bound or
        /// registered.
        /// </summary>
        public const string Status = "test";
        const int LightingPriority = 40, NightPriority = 20, MovementPriority = 310, AmbientPriority = 30;
        const string LightningAction = "weather.lightning";
        /// <summary>
        /// These entries are static so that static helpers can read them. They stay null until
        /// Awake binds them.
        /// </summary>
        static ConfigEntry<bool> _enabled, _autoRoll, _rollNight;
        static ConfigEntry<int> _filters, _filtersMeeting;
        static ConfigEntry<int> _clear, _cloudy, _rain, _storm, _fog, _snow;
        static ConfigEntry<float> _transition;
        static ConfigEntry<int> _snowStepThreshold;
        /// <summary>
        /// Random.Range(1, SnowStepVariants + 1) with ints excludes the upper bound, giving
        /// suffixes 1 to 6.
        /// </summary>
        const int SnowStepVariants = 6; // sons "WEATHER_SNOWSTEP_"
        static WeatherRenderer _renderer;
        /// <summary>
        /// 0 means no strike is scheduled yet.
        /// </summary>
        float _nextLightning;
        ConfigEntry<float> _debug;
        static ConfigEntry<bool> _consoleLogs;

        // Part des filtres de couleur de chaque météo gardée (0 = aucun).
        internal static float Filters => _filters == null ? 0.5f : Mathf.Clamp(_filters.Value, 0, 100) / 100f;
        // Idem pendant un meeting.
        internal static float FiltersMeeting => _filtersMeeting == null ? 0.3f : Mathf.Clamp(_filtersMeeting.Value, 0, 100) / 100f;
        /// <summary>
        /// A separate timer for panel preview strikes. 0 means none is scheduled.
        /// </summary>
        float _nextPreviewLightning;
        /// <summary>
        /// -1 means nothing is pending. Set through the third delegate passed to
        /// WeatherHooks.Publish.
        /// </summary>
        static int _pending = -1; // météo imposée au prochain changement jour/nuit

        // L'état est attaché au porteur réseau partagé.
        static WeatherState State => ModNetworkHub.Carrier?.GetComponent<WeatherState>();

        // Message informatif dans la console, seulement avec Debug → Logs
        // console activé (les avertissements et erreurs, eux, ne dépendent pas de ce réglage).
        internal static void InfoLog(string message)
        {
            // The null check covers calls made before Awake has bound the setting.
            if (_consoleLogs != null && _consoleLogs.Value) Log.Info(message);
        }

        void Awake()
        {
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut (période d'Halloween).");
            _autoRoll = Config.Bind("Général", "TirageChaqueMatin", true, "");
            _rollNight = Config.Bind("Général", "TirageChaqueNuit", true,
                "Nouvelle météo aussi à la tombée de la nuit.");
            _transition = Config.Bind("Général", "TransitionSecondes", 8f,
                "Durée du passage d'une météo à l'autre.");
            _debug = Config.Bind("Debug", "JournalSecondes", 0f,
                "Toutes les N secondes, toutes les valeurs de la météo dans la console (0 = coupé).");
            // Applied once now and again on every change of the setting.
            WeatherRenderer.DebugInterval = _debug.Value;
            _debug.SettingChanged += (_, _) => WeatherRenderer.DebugInterval = _debug.Value;
            _consoleLogs = Config.Bind("Debug", "LogsConsole", false,
                "Afficher les messages informatifs de la météo dans la console (les avertissements et erreurs restent visibles).");
            _snowStepThreshold = Config.Bind("Général", "SeuilPasNeigePourcent", 35,
                "Couverture neigeuse à partir de laquelle les pas font le bruit de la neige.");
            _filters = Config.Bind("Image", "IntensiteFiltresPourcent", 50,
                "Force des filtres de couleur de la météo (teintes, saturation, exposition, vignette) : 100 = pleine force.");
            _filtersMeeting = Config.Bind("Image", "IntensiteMeetingPourcent", 30,
                "Pendant un meeting, part des filtres gardée (pour y voir clair).");
            // Relative weights, not percentages. Roll scales them by season before drawing.
            _clear = Config.Bind<int>("Poids", "Clair", 35, "");
            _cloudy = Config.Bind<int>("Poids", "Nuageux", 20, "");
            _rain = Config.Bind<int>("Poids", "Pluie", 15, "");
            _storm = Config.Bind<int>("Poids", "Orage", 8, "");
            _fog = Config.Bind<int>("Poids", "Brouillard", 12, "");
            _snow = Config.Bind<int>("Poids", "Neige", 10, "");
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            ModRegistry.Register(Guid, "lighting:weather");
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("world", "Une météo différente chaque jour et chaque nuit : clair, nuageux, pluie, orage, brouillard ou neige.")
                .Wiki("<b>Monde</b>\nChaque <b>jour</b> et chaque <b>nuit</b>, une <b>météo</b> est tirée au hasard, la même pour tous : clair, nuageux, pluie, orage (éclairs et tonnerre), brouillard ou neige.\n• La lumière, le ciel et le brouillard changent ; pluie et neige tombent autour de toi (pas dans les maisons).\n• Pluie, orage et neige ralentissent.")
                .AddBool("Tirage chaque matin", () => _autoRoll.Value, v => _autoRoll.Value = v)
                .AddBool("Tirage chaque nuit", () => _rollNight.Value, v => _rollNight.Value = v,
                    "Nouvelle météo aussi à la tombée de la nuit.")
                .AddFloat("Transition (s)", () => _transition.Value, v => _transition.Value = v, 0.5f, 30f,
                    "Durée du passage d'une météo à l'autre.")
                .AddInt("Pas dans la neige dès (%)", () => _snowStepThreshold.Value, v => _snowStepThreshold.Value = v, 0, 100,
                    "Couverture neigeuse à partir de laquelle les pas font le bruit de la neige.")
                .AddInt("Intensité des filtres (%)", () => _filters.Value, v => _filters.Value = v, 0, 100,
                    "Teintes, saturation, exposition et vignette de la météo (100 = pleine force).")
                .AddInt("Intensité en meeting (%)", () => _filtersMeeting.Value, v => _filtersMeeting.Value = v, 0, 100,
                    "Part des filtres gardée pendant un meeting, pour y voir clair.")
                .AddInt("Poids clair", () => _clear.Value, v => _clear.Value = v, 0, 100)
                .AddInt("Poids nuageux", () => _cloudy.Value, v => _cloudy.Value = v, 0, 100)
                .AddInt("Poids pluie", () => _rain.Value, v => _rain.Value = v, 0, 100)
                .AddInt("Poids orage", () => _storm.Value, v => _storm.Value = v, 0, 100)
                .AddInt("Poids brouillard", () => _fog.Value, v => _fog.Value = v, 0, 100)
                .AddInt("Poids neige", () => _snow.Value, v => _snow.Value = v, 0, 100);
            ModConfigPanel.EnsureInstalled();
            ModNetworkHub.Register<WeatherState>();
            WeatherPresets.Load();
            WeatherVolume.Install();
            _renderer = gameObject.AddComponent<WeatherRenderer>();
            // La prévisualisation du panneau passe avant la météo réseau.
            LightingRules.OnUpdate(LightingPriority, Name, ctx =>
            {
                var mine = State;
                var preview = WeatherPresets.Preview;
                // A preview makes the weather visible even when the networked weather is disabled.
                var active = preview != null || (mine != null && mine.Enabled);
                // Without a preview or a state, the renderer is given Clear.
                var type = preview ?? (mine != null ? (WeatherType)mine.Type : WeatherType.Clear);
                _renderer.Apply(ctx.Manager, type, active, _transition.Value);
            });
            LightingRules.OnNightChanged(NightPriority, Name, ctx =>
            {
                var mine = State;
                // Only the server picks weather, and only once the state exists.
                if (!ctx.IsServer || mine == null) return;
                // Une météo imposée par un autre mod passe avant le tirage ;
                // une météo nocturne attend la nuit.
                if (_pending >= 0 && (!IsNightOnly(_pending) || ctx.IsNightTime))
                {
                    // Clearing _pending before applying consumes it once. A night-only pending
                    // weather stays queued through daybreaks until a night comes.
                    var type = _pending;
                    _pending = -1;
                    // Forcing also switches the weather on, both in the config and in the state.
                    _enabled.Value = true;
                    mine.Enabled = true;
                    SetWeather((WeatherType)type);
                    return;
                }
                // Rolling needs the weather enabled and morning rolls on, and at night also night
                // rolls on.
                var roll = _enabled.Value && _autoRoll.Value && (!ctx.IsNightTime || _rollNight.Value);
                // Les météos nocturnes ne débordent pas sur le jour.
                if (!ctx.IsNightTime && IsNightOnly(mine.Type) && !roll)
                {
                    // At daybreak, a lingering night-only weather with no roll to replace it falls
                    // back to Clear.
                    SetWeather(WeatherType.Clear);
                    return;
                }
                // With no roll, any other weather carries over unchanged.
                if (roll) SetWeather(Roll(ctx.IsNightTime));
            });
            // Registered before WeatherHooks.Publish, but ServerVote only reads WeatherHooks when
            // a vote arrives.
            DeadVote.Install(Name);
            // Les autres mods lisent la météo d'ici et peuvent l'imposer.
            WeatherHooks.Publish(() => State != null && State.Enabled ? State.Type : -1,
                id => ForceWeather((WeatherType)id),
                id => { _pending = id; _enabled.Value = true; }); // au prochain changement jour/nuit
            // Retour au lobby : plus de neige ni de pluie au sol.
            GameStateRules.AfterEnter(GameState.EGameState.Pregame, 115, Name,
                _ => _renderer.ClearGround());
            // Ambiance uniforme dès que la nuit assombrit la météo.
            LightingRules.ForceFlatAmbient(AmbientPriority, Name, _ => WeatherRenderer.NightDarkness > 0.05f);
            // The broadcast sends a delay in milliseconds, which is converted to seconds here.
            ActionRequests.Register(LightningAction, (PlayerController _, int delayMs, Vector3 __) => _renderer.Lightning(delayMs / 1000f));
            MovementRules.Before(MovementPriority, Name, ctx =>
            {
                var mine = State;
                // Disabled weather leaves speed untouched.
                if (mine == null || !mine.Enabled) return;
                var type = (WeatherType)mine.Type;
                // The "speed" preset is a percent change. For example, -10 gives Speed × 0.9.
                ctx.Speed *= 1f + WeatherPresets.Get(type, "speed") / 100f;
            });
            // Neige : les pas font le bruit de la neige.
            On.AudioManager.PlayAndFollow += (orig, clip, target, mixer, maxDistance, volume) =>
            {
                // The threshold is at least 1%, so a setting of 0 still needs some snow. With 35,
                // SnowAmount must reach 0.35. Footsteps on wood keep their own sound.
                if (WeatherGround.SnowAmount * 100f >= Mathf.Max(1, _snowStepThreshold.Value) &&
                    clip != null && clip.StartsWith("FOOTSTEP") && !clip.Contains("_WOOD"))
                    clip = "WEATHER_SNOWSTEP_" + Random.Range(1, SnowStepVariants + 1);
                orig(clip, target, mixer, maxDistance, volume);
            };
            // Admin : forcer une météo.
            foreach (WeatherType type in System.Enum.GetValues(typeof(WeatherType)))
            {
                // A per-iteration copy, so each admin command forces its own type.
                var forced = type;
                AdminCommands.Register("Météo", Label(forced), () => ForceWeather(forced));
            }
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        /// <summary>
        /// Only ids at or above ExtraStart can be night-only, and only when their extra row has
        /// "nightOnly" set to true.
        /// </summary>
        static bool IsNightOnly(int type) => type >= WeatherPresets.ExtraStart &&
            WeatherPresets.Extra(type)?["nightOnly"] is bool night && night;

        void Update()
        {
            // Prévisualisation dans le panneau = vraie météo y compris les éclairs.
            var preview = WeatherPresets.Preview;
            // The preset value is a base interval: the next strike comes between 0.4 and 1.6 times
            // it later. For example, 10 gives 4 to 16 seconds.
            var previewLight = preview != null ? WeatherPresets.Get(preview.Value, "lightning") : 0f;
            if (previewLight > 0f && Time.time >= _nextPreviewLightning)
            {
                // The first pass, with the timer at 0, only schedules a strike without firing one.
                if (_nextPreviewLightning > 0f) _renderer.Lightning(Random.Range(0.4f, 3.5f));
                _nextPreviewLightning = Time.time + Random.Range(previewLight * 0.4f, previewLight * 1.6f);
            }
            else if (previewLight <= 0f) _nextPreviewLightning = 0f;
            var mine = State;
            // Past this line, only the state authority runs: it sets Enabled and schedules
            // lightning.
            if (mine == null || !mine.Object.HasStateAuthority) return;
            mine.Enabled = _enabled.Value;
            var lightning = mine.Enabled ? WeatherPresets.Get((WeatherType)mine.Type, "lightning") : 0f;
            // Éclairs : tirés côté serveur puis diffusés à tous ; pas au lobby.
            var local = PlayerController.Local;
            // Resetting the timer means a later stormy period starts with a fresh delay instead of
            // an immediate strike.
            if (lightning <= 0f || local == null || GameManager.State.Current == GameState.EGameState.Pregame)
            {
                _nextLightning = 0f;
                return;
            }
            // Schedules the first strike without firing.
            if (_nextLightning <= 0f) _nextLightning = Time.time + Random.Range(lightning * 0.4f, lightning * 1.6f);
            if (Time.time < _nextLightning) return;
            _nextLightning = Time.time + Random.Range(lightning * 0.4f, lightning * 1.6f);
            // The int Random.Range gives 400 to 3499 ms, which each client's handler turns into a
            // delay in seconds.
            ActionRequests.Broadcast(LightningAction, local, Random.Range(400, 3500));
        }

        static WeatherType Roll(bool night)
        {
            // types and weights must stay aligned index by index.
            var types = new System.Collections.Generic.List<WeatherType>
            {
                WeatherType.Clear, WeatherType.Cloudy, WeatherType.Rain,
                WeatherType.Storm, WeatherType.Fog, WeatherType.Snow,
            };
            var weights = new System.Collections.Generic.List<int>
            {
                _clear.Value, _cloudy.Value, _rain.Value, _storm.Value, _fog.Value, _snow.Value,
            };
            foreach (var entry in WeatherHooks.Registry())
            {
                if (entry is not System.Collections.Hashtable row) continue;
                if (row["id"] is not int id) continue;
                // During the day, night-only extras are left out. Built-in types are always
                // included.
                if (!night && IsNightOnly(id)) continue;
                types.Add((WeatherType)id);
                // A row without a weight function gets weight 0.
                weights.Add(row["weight"] is System.Func<int> weight ? weight() : 0);
            }
            // La saison en cours peut favoriser certaines météos.
            for (var i = 0; i < weights.Count; i++)
                weights[i] = Mathf.RoundToInt(Mathf.Max(0, weights[i]) * SeasonHooks.WeatherWeight((int)types[i]) * 100f);
            var total = 0;
            foreach (var weight in weights) total += Mathf.Max(0, weight);
            // If every weight is zero, the result is Clear.
            if (total <= 0) return WeatherType.Clear;
            // pick falls in [0, total). Weights are subtracted in order until pick drops below
            // zero. Example: 3500, 2000, 1500 and pick 4000 give 500 after the first, then -1500,
            // so the second type is chosen.
            var pick = Random.Range(0, total);
            for (var i = 0; i < types.Count; i++)
            {
                pick -= Mathf.Max(0, weights[i]);
                if (pick < 0) return types[i];
            }
            return WeatherType.Clear;
        }

        static void SetWeather(WeatherType type)
        {
            var mine = State;
            if (mine == null) return;
            mine.Type = (int)type;
            // Profile is kept equal to Type on every change.
            mine.Profile = (int)type; // le profil suit le type
            InfoLog($"[Weather] Nouvelle météo : {Label(type)}.");
        }

        /// <summary>
        /// Extra types use their preset "label", or else the enum's name.
        /// </summary>
        static string Label(WeatherType type) => type switch
        {
            WeatherType.Clear => "Clair",
            WeatherType.Cloudy => "Nuageux",
            WeatherType.Rain => "Pluie",
            WeatherType.Storm => "Orage",
            WeatherType.Fog => "Brouillard",
            WeatherType.Snow => "Neige",
            _ => WeatherPresets.Extra((int)type)?["label"] as string ?? type.ToString(),
        };

        static void ForceWeather(WeatherType type)
        {
            var mine = State;
            if (mine == null) return;
            // Unlike a pending weather, this takes effect at once instead of at the next day/night
            // change.
            _enabled.Value = true;
            mine.Enabled = true;
            SetWeather(type);
            InfoLog($"[Weather] Météo imposée par l'admin : {Label(type)}.");
        }
    }
}
