/*
 * Runs a Halloween season add-on as a BepInEx plugin. Awake binds the config entries and registers
 * the settings panel, a networked HalloweenState and five custom weathers, then hooks the season
 * override, round start and admin commands. Whether the season is on lives in two places: the
 * local _enabled config and the networked HalloweenState.Active. Update copies the first into the
 * second on the state authority, and every other check reads Active. At each server round start,
 * Pick draws a weather by its configured weight and WeatherHooks forces it. Each weather's look is
 * a flat name-to-float map built with Look, Rgb and Merge.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Halloween
{
    /// <summary>
    /// LycansHalloween — *world* add-on: puts every game under a **Halloween** season.
    ///
    /// A season overlay (<c>SeasonHooks</c>) publishes season 4 while Halloween is active. Each round
    /// starts with one of its weathers, registered through <c>WeatherHooks</c>:
    ///
    /// * **Pumpkin Night** — orange sky, low mist, wisps (night only).
    /// * **Spectral Mist** — pale green fog, very thick.
    /// * **Cursed Storm** — purple clouds, fine rain, purple flashes.
    /// * **Ash Rain** — ashes and embers, dark red sky.
    /// * **Red Storm** — no rain, no clouds, red flashes.
    ///
    /// The blood moon keeps a chance during the season, scaled by its own factor.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.halloween";
        public const string Name = "Lycans Halloween";
        public const string Version = "1.0.2";
        public const string Status = "test";

        private const int RoundStartPriority = 8;

        /// <summary>
        /// Weather ids 110 to 114 must stay consecutive, because the season override's weight
        /// lambda tests the range PumpkinNight to RedStorm instead of listing each id.
        /// </summary>
        public const int PumpkinNight = 110;
        public const int SpectralMist = 111;
        public const int CursedStorm = 112;
        public const int AshRain = 113;
        public const int RedStorm = 114;
        /// <summary>
        /// Id of the blood moon weather. The season override gives it the configured factor,
        /// clamped at zero, as its weight, while any other non-Halloween id gets 0.
        /// </summary>
        private const int BloodMoon = 100;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _showMessages;
        private static ConfigEntry<int> _bloodMoonFactor;
        /// <summary>
        /// Filled in Awake. Weight and Pick index it directly, so they throw KeyNotFoundException
        /// for any id not bound there.
        /// </summary>
        private static readonly Dictionary<int, ConfigEntry<int>> Weights = new Dictionary<int, ConfigEntry<int>>();

        /// <summary>
        /// Announcement latch: -1 means not yet shown this game and 1 means shown. Update resets it
        /// in Pregame.
        /// </summary>
        private int _announced = -1;

        /// <summary>
        /// Null when there is no carrier or the carrier has no HalloweenState component.
        /// </summary>
        private static HalloweenState State => ModNetworkHub.Carrier?.GetComponent<HalloweenState>();

        public static bool Active
        {
            get
            {
                HalloweenState state = State;
                // A missing state, or one whose network object is absent or not valid, counts as
                // inactive. This keeps every season check off until the object is usable.
                if (state == null || state.Object == null || !state.Object.IsValid) return false;
                return state.Active;
            }
        }

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard returns false, Awake ends here and no config, weather, hook or
            // command is registered.
            if (!DevMode.Guard(this, Name, Status)) return;

            _enabled = Config.Bind("Général", "Active", true,
                "Saison Halloween imposée à chaque partie, avec ses météos.");
            _showMessages = Config.Bind("Général", "AfficherMessages", true,
                "Affiche l'annonce textuelle de la saison Halloween au début de la partie.");

            // Default weights total 115, or 85 without PumpkinNight. Negative values read from
            // config are clamped to zero wherever they are used.
            Weights[PumpkinNight] = Config.Bind("Météos", "NuitDesCitrouilles", 30, "Poids au tirage (la nuit seulement).");
            Weights[SpectralMist] = Config.Bind("Météos", "BrumeSpectrale", 25, "Poids au tirage.");
            Weights[CursedStorm] = Config.Bind("Météos", "OrageMaudit", 20, "Poids au tirage.");
            Weights[AshRain] = Config.Bind("Météos", "PluieDeCendres", 20, "Poids au tirage.");
            Weights[RedStorm] = Config.Bind("Météos", "OrageRouge", 20, "Poids au tirage.");
            _bloodMoonFactor = Config.Bind("Météos", "LuneDeSangFacteur", 2,
                "Chance de la lune de sang pendant Halloween (× son poids normal ; 0 = jamais).");

            ModRegistry.Register(Guid, new[] { "world:halloween" });

            // Settings — the Halloween chapter of the world.
            ModConfigRegistry.RegisterMod(Name,
                    () => _enabled.Value,
                    v => _enabled.Value = v)
                .Chapter("world", "La saison Halloween : ses météos, ses créatures et son décor.")
                .Wiki("<b>Monde</b> · nécessite <b>Lycans Weather</b>\n"
                    + "Tant qu'il est actif, chaque partie se joue pendant la saison <b>Halloween</b>, "
                    + "et seules ses météos tombent :\n"
                    + "• <b>Nuit des citrouilles</b> : ciel orangé, brume basse, feux follets.\n"
                    + "• <b>Brume spectrale</b> : brouillard vert pâle, très épais.\n"
                    + "• <b>Orage maudit</b> : nuages violets, pluie fine, éclairs violets.\n"
                    + "• <b>Pluie de cendres</b> : cendres et braises, ciel rouge sombre.\n"
                    + "• <b>Orage rouge</b> : ni pluie ni nuages, des éclairs rouges.\n"
                    + "La lune de sang peut aussi se lever.",
                    null, null, null, null, null)
                .AddBool("Afficher les messages",
                    () => _showMessages.Value, v => _showMessages.Value = v,
                    "Désactiver pour laisser les joueurs découvrir Halloween sans annonce textuelle.")
                .AddInt("Nuit des citrouilles (poids)", () => Weights[PumpkinNight].Value, v => Weights[PumpkinNight].Value = v, 0, 100)
                .AddInt("Brume spectrale (poids)", () => Weights[SpectralMist].Value, v => Weights[SpectralMist].Value = v, 0, 100)
                .AddInt("Orage maudit (poids)", () => Weights[CursedStorm].Value, v => Weights[CursedStorm].Value = v, 0, 100)
                .AddInt("Pluie de cendres (poids)", () => Weights[AshRain].Value, v => Weights[AshRain].Value = v, 0, 100)
                .AddInt("Orage rouge (poids)", () => Weights[RedStorm].Value, v => Weights[RedStorm].Value = v, 0, 100);

            ModConfigPanel.EnsureInstalled();
            ModNetworkHub.Register<HalloweenState>();
            // Each weather gets a weight callback that reads its config entry at every call rather
            // than once here.
            RegisterWeathers();

            // The season itself: season 4 while the add-on is on.
            SeasonHooks.PublishOverride(
                () => Active ? SeasonHooks.Halloween : -1,
                id => id >= PumpkinNight && id <= RedStorm ? 1f
                    : id == BloodMoon
                        ? Mathf.Max(0, _bloodMoonFactor.Value)
                        : 0f,
                () => -4f,
                () => new Color(0.55f, 0.36f, 0.18f, 0.6f),
                () => new Color(1.06f, 0.84f, 0.72f));

            // Each round starts in the season: a fresh Halloween weather.
            GameStateRules.OnRoundStartServer(RoundStartPriority, Name, () =>
            {
                // Runs from the server round-start hook. When the season is inactive, nothing is
                // forced and the round keeps its current weather. Pick gets night=false here, so
                // the draw is among the four other weathers.
                if (Active) WeatherHooks.Force(Pick(false));
            });

            // Admin commands: the moods, on demand.
            foreach (int id in new[] { PumpkinNight, SpectralMist, CursedStorm, AshRain, RedStorm })
            {
                // Per-iteration copy captured by the command lambda, so each command forces its
                // own weather id.
                int weather = id;
                AdminCommands.Register("Halloween", "Météo : " + Label(weather), () =>
                {
                    // Forcing a Halloween weather also switches the season on, both in config and
                    // on the networked state when one exists.
                    _enabled.Value = true;
                    if (State != null) State.Active = true;
                    WeatherHooks.Force(weather);
                });
            }
            AdminCommands.Register("Halloween", "Activer / couper", () =>
            {
                // Flips the config and mirrors it onto the state when present. Update would also
                // copy it over on the state authority.
                _enabled.Value = !_enabled.Value;
                if (State != null) State.Active = _enabled.Value;
            });

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        private void Update()
        {
            HalloweenState state = State;
            if (state == null || state.Object == null || !state.Object.IsValid) return;

            // Only the state authority writes Active. On other peers the local _enabled value does
            // not change the season.
            if (state.Object.HasStateAuthority && state.Active != _enabled.Value)
                state.Active = _enabled.Value;

            // Pregame clears the latch so the next game announces again.
            if (GameManager.LocalGameState == GameState.EGameState.Pregame)
                _announced = -1;

            // Fires at most once per game, on the first frame in Play with the season active. The
            // latch is set even when messages are off, so turning messages on mid-game shows
            // nothing until the next game.
            if (state.Active && _announced != 1 && GameManager.LocalGameState == GameState.EGameState.Play)
            {
                _announced = 1;
                if (_showMessages.Value)
                    ModToast.Show("Saison : <b><color=#ff8a1e>Halloween</color></b>", 6f);
            }
        }

        private static string Label(int id)
        {
            // Any id other than the first four, including RedStorm, falls through to the last
            // label.
            switch (id)
            {
                case PumpkinNight: return "Nuit des citrouilles";
                case SpectralMist: return "Brume spectrale";
                case CursedStorm: return "Orage maudit";
                case AshRain: return "Pluie de cendres";
                default: return "Orage rouge";
            }
        }

        private static int Weight(int id)
        {
            // Weight callback given to WeatherHooks. It returns zero outside the season, so these
            // weathers carry no weight then, and negative config values count as zero.
            if (!Active) return 0;
            return Mathf.Max(0, Weights[id].Value);
        }

        /// <summary>
        /// Weighted draw over the pool, with PumpkinNight added only when night is true.
        /// Random.Range(int, int) excludes its upper bound, so roll lies in [0, total). Subtracting
        /// each weight in pool order returns the first id that drives roll below zero. Example with
        /// defaults and night false: the total is 25+20+20+20 = 85, and a roll of 30 goes 30−25 =
        /// 5, then 5−20 = −15, giving CursedStorm. Zero-weight ids never push roll negative, so
        /// they are never chosen.
        /// </summary>
        private static int Pick(bool night)
        {
            var pool = new List<int> { SpectralMist, CursedStorm, AshRain, RedStorm };
            if (night) pool.Add(PumpkinNight);

            int total = 0;
            foreach (int id in pool)
                total += Mathf.Max(0, Weights[id].Value);
            // When every weight is zero or negative, SpectralMist is returned instead of drawing
            // from an empty range.
            if (total <= 0) return SpectralMist;

            int roll = Random.Range(0, total);
            foreach (int id in pool)
            {
                roll -= Mathf.Max(0, Weights[id].Value);
                if (roll < 0) return id;
            }
            // Reached only as a fallback, because roll starts below total and the loop subtracts
            // the same weights that make up total.
            return SpectralMist;
        }

        /// <summary>
        /// Builds a map from alternating key, value arguments. Keys must be strings, since the cast
        /// throws otherwise. Values can be any type Convert.ToSingle accepts, such as ints. A
        /// trailing unpaired item is ignored, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, float> Look(params object[] pairs)
        {
            var look = new Dictionary<string, float>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                look[(string)pairs[i]] = System.Convert.ToSingle(pairs[i + 1]);
            return look;
        }

        private static object[] Rgb(string key, float r, float g, float b)
        {
            // Expands one colour into three entries. For example, Rgb("fog", 0.85f, 0.42f, 0.16f)
            // yields fog.r=0.85, fog.g=0.42 and fog.b=0.16, keys distinct from a plain "fog"
            // scalar, so both can coexist in one look.
            return new object[] { key + ".r", r, key + ".g", g, key + ".b", b };
        }

        private static Dictionary<string, float> Merge(params object[][] parts)
        {
            // Concatenates the pair arrays in order before handing them to Look, so a key in a
            // later part overrides the same key in an earlier one.
            var all = new List<object>();
            foreach (object[] part in parts)
                all.AddRange(part);
            return Look(all.ToArray());
        }

        private static void RegisterWeathers()
        {
            // Each registration passes the id, an internal name, a display label, an int, a bool,
            // the weight callback and the merged look map.
            WeatherHooks.Register(PumpkinNight, "HalloweenPumpkinNight", "Nuit des citrouilles", 0, true,
                () => Weight(PumpkinNight),
                Merge(new object[]
                    {
                        "atmosphere", 1f, "saturation", 12f, "fog", 0.3f, "fogBlend", 0.7f,
                        "fogBank", 0.55f, "fogBankHeight", 1.6f, "sky", 0.9f, "clouds", 0.25f,
                        "aurora", 0f, "shootingStars", 0f, "moonSize", 10f, "moonLight", 1.1f,
                        "moonFull", 1f, "vignette", 0.3f, "wisps", 3f, "temperature", 9f, "lift", 0.04f
                    },
                    Rgb("fog", 0.85f, 0.42f, 0.16f),
                    Rgb("sky", 1f, 0.55f, 0.28f),
                    Rgb("clouds", 0.45f, 0.25f, 0.15f),
                    Rgb("moon", 1f, 0.62f, 0.28f),
                    Rgb("moonLight", 1f, 0.72f, 0.45f),
                    Rgb("vignette", 0.25f, 0.08f, 0f),
                    Rgb("wisps", 1f, 0.55f, 0.12f),
                    Rgb("night", 1f, 0.82f, 0.7f)));

            WeatherHooks.Register(SpectralMist, "HalloweenSpectralMist", "Brume spectrale", 3, false,
                () => Weight(SpectralMist),
                Merge(new object[]
                    {
                        "atmosphere", 1f, "saturation", -22f, "fog", 0.62f, "fogBlend", 0.92f,
                        "fogBank", 1f, "fogBankHeight", 6f, "light", 0.5f, "ambient", 0.85f,
                        "lift", 0.1f, "whiteBalance", -12f, "wisps", 1.5f, "vignette", 0.22f,
                        "temperature", 5f, "windVolume", 0.18f
                    },
                    Rgb("fog", 0.55f, 0.78f, 0.6f),
                    Rgb("sky", 0.6f, 0.78f, 0.65f),
                    Rgb("light", 0.8f, 1f, 0.85f),
                    Rgb("ambient", 0.82f, 1f, 0.86f),
                    Rgb("wisps", 0.55f, 1f, 0.65f),
                    Rgb("vignette", 0f, 0.12f, 0.05f),
                    Rgb("night", 0.82f, 1f, 0.88f)));

            WeatherHooks.Register(CursedStorm, "HalloweenCursedStorm", "Orage maudit", 2, false,
                () => Weight(CursedStorm),
                Merge(new object[]
                    {
                        "rain", 900f, "lightning", 8f, "rainVolume", 0.55f, "speed", -8f,
                        "vignette", 0.2f, "saturation", -5f
                    },
                    Rgb("flash", 0.75f, 0.38f, 1f),
                    Rgb("clouds", 0.26f, 0.18f, 0.32f),
                    Rgb("sky", 0.5f, 0.38f, 0.6f),
                    Rgb("fog", 0.35f, 0.27f, 0.42f),
                    Rgb("vignette", 0.1f, 0f, 0.15f),
                    Rgb("light", 0.8f, 0.72f, 0.95f),
                    Rgb("ambient", 0.8f, 0.72f, 0.95f)));

            WeatherHooks.Register(AshRain, "HalloweenAshRain", "Pluie de cendres", 5, false,
                () => Weight(AshRain),
                Merge(new object[]
                    {
                        "atmosphere", 1f, "snow", 650f, "embers", 70f, "sky", 0.6f, "clouds", 0.9f,
                        "sunDisk", 0.2f, "light", 0.5f, "fog", 0.35f, "fogBlend", 0.7f,
                        "temperature", 21f, "wind", 1.2f, "windVolume", 0.25f, "saturation", -8f,
                        "vignette", 0.18f, "aurora", 0f, "shootingStars", 0f
                    },
                    Rgb("snow", 0.36f, 0.34f, 0.33f),
                    Rgb("embers", 1f, 0.42f, 0.1f),
                    Rgb("sky", 0.8f, 0.3f, 0.2f),
                    Rgb("clouds", 0.35f, 0.18f, 0.15f),
                    Rgb("fog", 0.45f, 0.25f, 0.2f),
                    Rgb("light", 1f, 0.6f, 0.45f),
                    Rgb("moon", 1f, 0.5f, 0.35f),
                    Rgb("vignette", 0.18f, 0.04f, 0f)));

            // Rain, rain volume and clouds are all set to 0 while lightning stays on, which gives
            // flashes without rain or clouds.
            WeatherHooks.Register(RedStorm, "HalloweenRedStorm", "Orage rouge", 0, false,
                () => Weight(RedStorm),
                Merge(new object[]
                    {
                        "atmosphere", 0.6f, "clouds", 0f, "rain", 0f, "lightning", 7f,
                        "rainVolume", 0f, "wind", 3f, "windVolume", 0.35f, "vignette", 0.18f,
                        "aurora", 0f, "saturation", 5f
                    },
                    Rgb("flash", 1f, 0.12f, 0.06f),
                    Rgb("sky", 1f, 0.82f, 0.8f),
                    Rgb("vignette", 0.22f, 0f, 0f),
                    Rgb("night", 1f, 0.85f, 0.85f)));
        }
    }
}
