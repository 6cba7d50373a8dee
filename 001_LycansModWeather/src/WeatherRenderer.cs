/*
 * Each frame, this blends a set of named weather settings toward the preset for the target
 * weather. It then pushes the blended values onto the game's sun, night light, ambient light and
 * fog, onto a global post-processing volume, onto rain, snow and glow particles and looping audio,
 * and onto helper renderers for clouds, sky dome, fog bank, ground and breath. Apply is the single
 * entry point and runs its steps in a fixed order: it captures game values for the debug log,
 * advances the blend and updates the ground, then either restores the game's values once clear
 * weather has settled or builds the colour palette and applies every layer. The game's original
 * sun, fog, skybox, shadow and night-light values are recorded when first seen so Restore can put
 * them back. Lightning sets a flash level that decays over a few frames, is read by most apply
 * steps, and starts a delayed thunder coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LycansMod.Weather
{
    /// <summary>Applies the weather each frame, after the game's lighting has run.</summary>
    internal sealed class WeatherRenderer : MonoBehaviour
    {
        /// <summary>
        /// One blended value per preset key, stored in WeatherPresets.Keys order. The first Apply
        /// fills it from the Clear preset, and every later Apply moves each slot toward the target
        /// preset.
        /// </summary>
        private readonly float[] _current = new float[WeatherPresets.Keys.Length];
        /// <summary>
        /// Maps each preset key to its slot in _current. It is filled in Awake, so V and C throw
        /// for any key that is not in WeatherPresets.Keys.
        /// </summary>
        private readonly Dictionary<string, int> _index = new Dictionary<string, int>();
        // Original values of the game's skybox, so they can be put back.
        private readonly Dictionary<string, float> _skyFloatBase = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> _skyColorBase = new Dictionary<string, Color>();
        /// <summary>
        /// Time.time at which the second pulse of a lightning flash fires. A negative value means
        /// no pulse is pending.
        /// </summary>
        private float _secondPulseAt = -1f;
        /// <summary>
        /// Helper renderers owned by this component. Apply drives them every active frame, and
        /// Restore hides the clouds, the sky dome, the cumulus and the fog bank.
        /// </summary>
        private readonly WeatherClouds _clouds = new WeatherClouds();
        private readonly WeatherGround _ground = new WeatherGround();
        private readonly WeatherBreath _breath = new WeatherBreath();
        private readonly WeatherNightSky _nightSky = new WeatherNightSky();
        private readonly WeatherSkyDome _dome = new WeatherSkyDome();
        private readonly WeatherCumulus _cumulus = new WeatherCumulus();
        /// <summary>
        /// Brightness of the game's ambient light, computed in ApplyLight and clamped to 0.07–1.1.
        /// The cloud colour uses it so clouds stay at the game's light level when the palette has
        /// little hold.
        /// </summary>
        private float _gameLight = 1f;

        // Smoothed strength of the screen filters.
        private float _filterStrength = 0.5f;

        /// <summary>
        /// Skybox float properties that ApplySky scales by the weather's sky brightness. Only the
        /// ones the current skybox material actually has are recorded.
        /// </summary>
        private static readonly string[] SkyFloats = { "_Exposure" };
        /// <summary>
        /// Skybox colour properties that ApplySky tints. As with the floats, only those present on
        /// the material are recorded and changed.
        /// </summary>
        private static readonly string[] SkyColors =
        {
            "_Tint", "_SkyTint", "_SkyColor", "_TopColor", "_HorizonColor", "_GroundColor",
            "_BottomColor", "_Color"
        };

        /// <summary>Outdoor temperature, for other mods.</summary>
        public static float Temperature { get; private set; } = 18f;

        /// <summary>Seconds between debug logs; 0 turns them off.</summary>
        public static float DebugInterval = 0f;

        // Original values, so clear weather changes nothing.
        private bool _active;
        /// <summary>
        /// Set by the first Apply, which seeds _current from the Clear preset so the first
        /// transition starts from clear values and not from zeros.
        /// </summary>
        private bool _started;
        private Light _sun;

        /// <summary>
        /// Intensity of the directional light when it was adopted. Each frame's intensity is
        /// computed from this base rather than from the light's current value, so the weather
        /// multipliers do not compound from frame to frame.
        /// </summary>
        private float _sunBase;
        /// <summary>
        /// Set when ApplyFog records the game's fog. Restore clears it, so the next activation
        /// reads the game's fog settings again.
        /// </summary>
        private bool _fogCaptured;
        private bool _baseFog;
        private FogMode _baseFogMode;
        private float _baseDensity;
        private float _baseStart;
        private float _baseEnd;
        /// <summary>
        /// A value of -1 means nothing has been recorded yet; Restore only writes these bases back
        /// when they are zero or above.
        /// </summary>
        private float _nightBase = -1f;
        private float _sunSizeBase = -1f;
        private float _shadowBase = -1f;
        private Color _nightColorBase = Color.white;
        /// <summary>
        /// The skybox material whose base values sit in _skyFloatBase and _skyColorBase.
        /// </summary>
        private Material _sky;
        /// <summary>
        /// Global volume created on the first ApplyExposure call; the component fields below belong
        /// to its profile.
        /// </summary>
        private Volume _volume;
        private ColorAdjustments _adjust;
        private WhiteBalance _whiteBalance;
        /// <summary>
        /// Goes from 0 by day to 1 at night, eased with a 4 s time constant inside ApplyExposure.
        /// ComputeAtmosphere and the cloud colour run earlier in Apply, so they read the value from
        /// the previous frame.
        /// </summary>
        private float _nightBlend;
        private LiftGammaGain _lift;

        private ParticleSystem _rain;
        private ParticleSystem _snow;
        private AudioSource _rainAudio;
        private AudioSource _windAudio;
        /// <summary>
        /// _flash is the decaying lightning level, and _flashNow is this frame's value as returned
        /// once by Flash.
        /// </summary>
        private float _flash;
        private float _flashNow;
        private AtmosphereColors _atmo;
        /// <summary>
        /// Set after the first exception from the ground update, so the error is logged only once;
        /// the update itself is still attempted every frame.
        /// </summary>
        private bool _groundFailed;
        private Bloom _bloom;
        private Vignette _vignette;

        // How strongly the scene is low-sunlit (dawn/dusk), from the last applied light.
        private float _lowSun;

        // Night sky.
        private float _sunVisible;
        /// <summary>
        /// Moon darkness, reduced by the moonFull setting and scaled by _nightBlend, so it is 0 by
        /// day. It dims the sky, the ambient light, the moonlight, exposure and saturation.
        /// </summary>
        public static float NightDarkness { get; private set; }

        // Night is colder than the day.
        private const float NightCold = 6f;
        /// <summary>
        /// Audio source for thunder, added on the first thunder clap.
        /// </summary>
        private AudioSource _oneShots;
        /// <summary>
        /// Thunder clips, allocated with one slot and filled asynchronously on the first thunder
        /// clap.
        /// </summary>
        private AudioClip[] _thunder;
        private WeatherType _target;

        /// <summary>
        /// Unscaled time after which the next debug capture and log are due. CaptureGame and
        /// DebugLog test the same condition, so the game's values are captured in the same frame in
        /// which the log is written.
        /// </summary>
        private float _nextDebug;
        /// <summary>
        /// The _g fields hold the game's own lighting and fog values from before the weather
        /// changes them. They are used only by the debug log.
        /// </summary>
        private float _gSunIntensity;
        private float _gFogDensity;
        private float _gFogStart;
        private float _gFogEnd;
        private Color _gSunColor;
        private Color _gAmbient;
        private Color _gFogColor;
        private bool _gFog;
        /// <summary>
        /// Smoothed cloud occlusion of the sun, eased toward _clouds.Occlusion with a 1.5 s time
        /// constant in ApplyCloudShade.
        /// </summary>
        private float _shade;
        private Light _nightLight;
        private ParticleSystem _embers;
        private ParticleSystem _wisps;

        /// <summary>
        /// How much the weather palette replaces the game's colours, clamped to 0–1. At 0 the
        /// game's sun, ambient and fog colours are kept; at 1 the palette's hue is used at the
        /// game's brightness.
        /// </summary>
        private float A => Mathf.Clamp01(V("atmosphere"));

        private void Awake()
        {
            // Builds the key-to-slot map once, before any Apply call can read values through V.
            for (int i = 0; i < WeatherPresets.Keys.Length; i++)
                _index[WeatherPresets.Keys[i]] = i;
        }

        /// <summary>
        /// Reads the current blended value for a preset key.
        /// </summary>
        private float V(string key) => _current[_index[key]];

        /// <summary>
        /// Builds an opaque colour from three keys; for example, C("fog") reads "fog.r", "fog.g"
        /// and "fog.b".
        /// </summary>
        private Color C(string key) => new Color(V(key + ".r"), V(key + ".g"), V(key + ".b"), 1f);

        /// <summary>Changes are blended in over the transition time.</summary>
        public void Apply(LightingManager manager, WeatherType type, bool enabled, float transitionSeconds)
        {
            // When the weather is switched off, the settings blend back toward the Clear preset
            // instead of snapping.
            var target = enabled ? type : WeatherType.Clear;
            _target = target;
            // Reads the game's own values for the debug log before the weather changes them.
            CaptureGame(manager);

            // Seeding from Clear on the first call makes the very first transition fade in from
            // clear weather.
            if (!_started)
            {
                _started = true;
                for (int i = 0; i < _current.Length; i++)
                    _current[i] = WeatherPresets.Get(WeatherType.Clear, WeatherPresets.Keys[i]);
            }

            // Exponential approach that does not depend on frame rate: this is the fraction of
            // each remaining gap closed this frame. With a 0.02 s frame and a 2 s transition, it
            // is 1 − e^−0.01 ≈ 0.00995, so about 63% of a gap closes in 2 s. Transitions are
            // clamped to at least 0.1 s so the division never uses zero.
            float blend = 1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.1f, transitionSeconds));
            // Largest gap between any current value and its target, measured before this frame's
            // step. It decides whether clear weather has settled.
            float move = 0f;
            for (int i = 0; i < _current.Length; i++)
            {
                float wanted = WeatherPresets.Get(target, WeatherPresets.Keys[i]);
                move = Mathf.Max(move, Mathf.Abs(wanted - _current[i]));
                _current[i] = Mathf.Lerp(_current[i], wanted, blend);
            }

            // The ground counts as wet only for Rain or Storm while the weather is enabled.
            bool wet = enabled && (target == WeatherType.Rain || target == WeatherType.Storm);
            // The ground is updated even when the weather is off, so snow cover and wetness can
            // fade out along with the blended values.
            try
            {
                _ground.UpdateGround(V("snowCover"), enabled && target == WeatherType.Snow, V("wetness"), wet,
                    Temperature, SeasonHooks.Grass);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a repeating error does not flood the log.
                if (!_groundFailed)
                    Log.Error("[Weather] Sol : " + e);
                _groundFailed = true;
            }

            // Once the weather is off and every setting is within 0.01 of Clear, the game's values
            // are restored once, guarded by _active, and all apply steps are skipped. While any
            // value is still moving, the steps keep running so the fade-out stays visible.
            if (!enabled && move < 0.01f)
            {
                if (_active)
                    Restore();
                DebugLog(manager, type, enabled, transitionSeconds);
                return;
            }

            _active = true;
            // Flash is called once per frame and its result is shared through _flashNow; a second
            // call would decay the flash twice in one frame.
            _flashNow = Flash();

            // Order matters. ComputeAtmosphere fills _atmo, which ApplyLight, ApplyFog, the clouds
            // and the dome read. ApplyLight adopts _sun and sets _gameLight before the cloud
            // colour uses them, and ApplyExposure updates _nightBlend.
            ComputeAtmosphere(manager);
            ApplyLight(manager);
            ApplyFog();
            ApplyExposure(manager);
            ApplyParticles();
            ApplyAudio();

            var view = ViewCamera();
            // Clouds follow the game's light, darken at night, take the palette's colour and light up with lightning.
            Color cloudColor = Color.Lerp(C("clouds") * _gameLight * Mathf.Lerp(1f, 0.3f, _nightBlend),
                _atmo.Cloud * C("clouds"), A)
                * (Color.white + C("flash") * (_flashNow * 2f));
            // Colour multiplication also scales alpha, which the scalar and flash factors would
            // push away from 1, so alpha is reset.
            cloudColor.a = 1f;
            _clouds.Update(view, V("clouds"), cloudColor, V("cloudSpeed"), V("wind"));
            _cumulus.Update(view, V("clouds"), cloudColor);
            // Runs after the cloud update so occlusion is measured against this frame's clouds. It
            // also multiplies the sun intensity that ApplyLight has just set.
            ApplyCloudShade(manager, view);

            // The direction toward the sun is the negative of the light's forward vector; it falls
            // back to straight up when there is no sun.
            var sunDirection = _sun != null ? -_sun.transform.forward : Vector3.up;
            // The moon phase is passed as -1 when moonFull is above 0.5; otherwise the value from
            // MoonHooks.Phase is used.
            _dome.Update(view, _atmo, sunDirection, _nightBlend, _sunVisible,
                V("clouds"), A, C("moon"), V("moonSize"),
                V("moonFull") > 0.5f ? -1 : MoonHooks.Phase);
            _ground.UpdateFogBank(view, V("fogBank"), V("fogBankHeight"), C("fog"), V("wind"));
            UpdateTemperature();
            _nightSky.Update(view, _nightBlend, V("clouds"), V("aurora"), V("shootingStars"));

            // Logged last, so the APPLIED lines show this frame's results.
            DebugLog(manager, type, enabled, transitionSeconds);
        }

        /// <summary>Reads the game's own levels, before the weather overwrites them.</summary>
        private void CaptureGame(LightingManager manager)
        {
            // Same gate as DebugLog, which moves _nextDebug forward later in the same frame.
            if (DebugInterval <= 0f || Time.unscaledTime < _nextDebug)
                return;
            // An intensity of -1 and a clear colour mark a missing light in the log.
            var light = manager?.directionalLight;
            _gSunColor = light != null ? light.color : Color.clear;
            _gSunIntensity = light != null ? light.intensity : -1f;
            _gAmbient = RenderSettings.ambientLight;
            _gFogColor = RenderSettings.fogColor;
            _gFog = RenderSettings.fog;
            _gFogDensity = RenderSettings.fogDensity;
            _gFogStart = RenderSettings.fogStartDistance;
            _gFogEnd = RenderSettings.fogEndDistance;
        }

        /// <summary>
        /// Formats with the invariant culture and at most three decimals; for example, 0.12345
        /// gives "0.123" and 2 gives "2".
        /// </summary>
        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Alpha is printed only when it is below 1.
        /// </summary>
        private static string F(Color c) => "(" + F(c.r) + ", " + F(c.g) + ", " + F(c.b) + (c.a < 1f ? ", a " + F(c.a) : "") + ")";

        private void DebugLog(LightingManager manager, WeatherType type, bool enabled, float transitionSeconds)
        {
            if (DebugInterval <= 0f || Time.unscaledTime < _nextDebug)
                return;
            // Schedules the next capture and log DebugInterval seconds of unscaled time from now.
            _nextDebug = Time.unscaledTime + DebugInterval;

            var s = new StringBuilder();
            s.Append("[Weather][Debug] ===== état météo =====\n");
            // Network state is read only when the manager's object is spawned and valid; otherwise
            // placeholder text is logged.
            bool spawned = manager != null && manager.Object != null && manager.Object.IsValid;
            s.Append("  météo=").Append(type).Append(" activée=").Append(enabled).Append(" cible=").Append(_target)
                .Append(" rendu actif=").Append(_active)
                .Append(" aperçu F11=").Append(WeatherPresets.Preview.HasValue ? WeatherPresets.Preview.Value.ToString() : "non")
                .Append(" transition=").Append(F(transitionSeconds)).Append(" s\n");
            s.Append("  heure locale=").Append(manager != null ? F(manager._localTimeOfDay) : "?")
                .Append(" nuit (réseau)=").Append(spawned ? manager.IsNight.ToString() : "pas spawné")
                .Append(" transition jour/nuit=").Append(spawned ? manager.IsTransition.ToString() : "?")
                .Append(" état partie=").Append(GameManager.LocalGameState)
                .Append(" nightBlend=").Append(F(_nightBlend))
                .Append(" saison=").Append(SeasonHooks.Current)
                .Append(" phase lune=").Append(MoonHooks.Phase)
                .Append(" obscurité lune=").Append(F(NightDarkness))
                .Append(" emprise A=").Append(F(A)).Append('\n');
            s.Append("  JEU (avant météo) : soleil couleur=").Append(F(_gSunColor))
                .Append(" intensité=").Append(F(_gSunIntensity))
                .Append(" ambiance=").Append(F(_gAmbient))
                .Append(" brouillard=").Append(_gFog)
                .Append(" couleur=").Append(F(_gFogColor))
                .Append(" densité=").Append(F(_gFogDensity))
                .Append(" début=").Append(F(_gFogStart))
                .Append(" fin=").Append(F(_gFogEnd)).Append('\n');
            var sun = _sun;
            s.Append("  APPLIQUÉ : soleil couleur=").Append(sun != null ? F(sun.color) : "-")
                .Append(" intensité=").Append(sun != null ? F(sun.intensity) : "-")
                .Append(" (base ").Append(F(_sunBase)).Append(") ombres=").Append(sun != null ? F(sun.shadowStrength) : "-")
                .Append(" hauteur soleil=").Append(sun != null ? F(-sun.transform.forward.y) : "-")
                .Append(" lune=").Append(_nightLight != null ? F(_nightLight.intensity) : "-").Append('\n');
            s.Append("  APPLIQUÉ : ambiance=").Append(F(RenderSettings.ambientLight))
                .Append(" mode=").Append(RenderSettings.ambientMode)
                .Append(" brouillard=").Append(RenderSettings.fog)
                .Append(" mode=").Append(RenderSettings.fogMode)
                .Append(" couleur=").Append(F(RenderSettings.fogColor))
                .Append(" densité=").Append(F(RenderSettings.fogDensity))
                .Append(" début=").Append(F(RenderSettings.fogStartDistance))
                .Append(" fin=").Append(F(RenderSettings.fogEndDistance)).Append('\n');
            s.Append("  ciel du jeu=").Append(RenderSettings.skybox != null
                ? RenderSettings.skybox.name + " / " + RenderSettings.skybox.shader.name : "aucun");
            var camera = ViewCamera();
            s.Append(" caméra=").Append(camera != null
                ? camera.name + " far=" + F(camera.farClipPlane) + " hdr=" + camera.allowHDR : "aucune").Append('\n');
            s.Append("  nuages: ombre=").Append(F(_shade)).Append(" soleil visible=").Append(F(_sunVisible))
                .Append(" soleil bas=").Append(F(_lowSun)).Append(" éclair=").Append(F(_flashNow))
                .Append(" lumière jeu (nuages)=").Append(F(_gameLight)).Append('\n');
            s.Append("  palette: zénith=").Append(F(_atmo.Zenith)).Append(" horizon=").Append(F(_atmo.Horizon))
                .Append(" soleil=").Append(F(_atmo.Sun)).Append(" ambiance=").Append(F(_atmo.Ambient))
                .Append(" nuages=").Append(F(_atmo.Cloud)).Append('\n');
            // The volume components are created together with _volume, so they exist whenever this
            // branch runs.
            if (_volume != null)
                s.Append("  volume: poids=").Append(F(_volume.weight)).Append(" priorité=").Append(F(_volume.priority))
                    .Append(" exposition=").Append(F(_adjust.postExposure.value))
                    .Append(" saturation=").Append(_adjust.saturation.overrideState ? F(_adjust.saturation.value) : "jeu")
                    .Append(" balance=").Append(F(_whiteBalance.temperature.value))
                    .Append(" lift=").Append(_lift.lift.value.ToString("F3"))
                    .Append(" gain=").Append(_lift.gain.value.ToString("F3"))
                    .Append(" bloom=").Append(_bloom != null && _bloom.intensity.overrideState ? F(_bloom.intensity.value) : "jeu").Append('\n');
            s.Append("  sol: neige=").Append(F(WeatherGround.SnowAmount)).Append(" mouillé=").Append(F(WeatherGround.WetAmount))
                .Append(" sec=").Append(F(WeatherGround.Dryness))
                .Append(" erreur sol=").Append(_groundFailed)
                .Append(" température=").Append(F(Temperature)).Append(" °C\n");

            s.Append("  réglages courants (interpolés) :");
            // Prints every blended setting, ten per row.
            for (int i = 0; i < _current.Length; i++)
            {
                if (i % 10 == 0)
                    s.Append("\n    ");
                s.Append(WeatherPresets.Keys[i]).Append('=').Append(F(_current[i])).Append("  ");
            }

            Log.Info(s.ToString());
        }

        private void ComputeAtmosphere(LightingManager manager)
        {
            // For example, darkness 0.8, moonFull 0 and nightBlend 1 give 0.8. A moonFull of 1 or
            // more gives 0, and any value by day gives 0 because _nightBlend is 0.
            NightDarkness = MoonHooks.Darkness * (1f - Mathf.Clamp01(V("moonFull"))) * _nightBlend;

            // The palette comes from the local time of day, or from noon (12) when there is no
            // manager.
            var atmo = WeatherAtmosphere.Evaluate(manager != null ? manager._localTimeOfDay : 12f);
            float overcast = V("overcast");
            float darkness = V("overcastDark");
            // Sky brightness factor: 1 at NightDarkness 0, falling to 0.5 at NightDarkness 1.
            float night = Mathf.Lerp(1f, 0.5f, NightDarkness);
            // Zenith and horizon are also tinted by the sky colour and scaled by sky brightness
            // and the night factor. The horizon darkens a little less (0.8), while sun, ambient
            // and cloud colours take weaker overcast amounts and no sky tint.
            atmo.Zenith = WeatherAtmosphere.Overcast(atmo.Zenith, overcast, darkness) * C("sky") * V("sky") * night;
            atmo.Horizon = WeatherAtmosphere.Overcast(atmo.Horizon, overcast, darkness * 0.8f) * C("sky") * V("sky") * night;
            atmo.Sun = WeatherAtmosphere.Overcast(atmo.Sun, overcast * 0.8f, darkness);
            atmo.Ambient = WeatherAtmosphere.Overcast(atmo.Ambient, overcast * 0.7f, darkness * 0.7f);
            atmo.Cloud = WeatherAtmosphere.Overcast(atmo.Cloud, overcast * 0.6f, darkness);

            // Lightning adds the flash colour at up to 60% to the sky palette.
            if (_flashNow > 0f)
            {
                atmo.Zenith += C("flash") * (_flashNow * 0.6f);
                atmo.Horizon += C("flash") * (_flashNow * 0.6f);
            }

            _atmo = atmo;
        }

        private void UpdateTemperature()
        {
            // Reads the manager from GameManager, not the one passed to Apply.
            var manager = GameManager.LightingManager;
            bool networkNight = manager != null && manager.Object != null && manager.Object.IsValid && manager.IsNight;
            // For example, a preset of 10 °C with a season offset of -2 at network night gives 10
            // − 2 − 6 = 2 °C.
            float wanted = V("temperature") + SeasonHooks.TemperatureOffset
                - (networkNight ? NightCold : 0f);

            // NaN means no override. When an override is set, it replaces the computed value and
            // is followed with a 0.8 s time constant instead of 8 s.
            float knownOutside = WeatherHooks.TemperatureOverride;
            bool known = !float.IsNaN(knownOutside);
            if (known)
                wanted = knownOutside;
            Temperature = Mathf.Lerp(Temperature, wanted,
                1f - Mathf.Exp(-Time.deltaTime / (known ? 0.8f : 8f)));
            // Published in AppDomain data so other assemblies can read it without referencing this
            // type.
            AppDomain.CurrentDomain.SetData("lycans.weather.temperature", Temperature);

            _breath.Update(Temperature);
        }

        /// <summary>
        /// The sun takes the palette's hue at the game's brightness, scaled by the weather's light and lit up by
        /// lightning; the ambient light is tinted the same way.
        /// </summary>
        private void ApplyLight(LightingManager manager)
        {
            // A different light is adopted, and its intensity is recorded as the base for all
            // later frames.
            var sun = manager?.directionalLight;
            if (sun != _sun)
            {
                _sun = sun;
                _sunBase = sun != null ? sun.intensity : 1f;
            }

            float flash = _flashNow;

            if (_sun != null)
            {
                // For example, base 1.2, light 0.5 and flash 0.4 give 1.2 × 0.5 × 2 = 1.2.
                _sun.intensity = _sunBase * V("light") * (1f + flash * 2.5f);
                // The colour moves toward the palette's sun hue at the current colour's
                // brightness, by A, and is then tinted by the weather's light colour and the
                // season tint.
                _sun.color = Color.Lerp(_sun.color, Hue(_atmo.Sun, _sun.color, 1f), A) * C("light")
                    * SeasonHooks.LightTint;
                // During a flash, the colour is pulled toward the flash colour by up to 80%.
                if (flash > 0f)
                    _sun.color = Color.Lerp(_sun.color, C("flash"), Mathf.Clamp01(flash) * 0.8f);
            }

            // Brightness like the game's ambient and palette colour; _gameLight is what clouds keep lit.
            var ambient = RenderSettings.ambientLight;
            // For example, an ambient maximum of 0.3 gives 0.51; 1.0 clamps to 1.1, and 0.01
            // clamps to 0.07.
            _gameLight = Mathf.Clamp(ambient.maxColorComponent * 1.7f, 0.07f, 1.1f);
            // The ambient light moves toward the palette hue at 1.1 times the game's brightness,
            // by A. It is then tinted and scaled by the weather, dimmed to 25% at full
            // NightDarkness, and brightened by the flash.
            RenderSettings.ambientLight = Color.Lerp(ambient, Hue(_atmo.Ambient, ambient, 1.1f), A) * C("ambient") * V("ambient")
                * Mathf.Lerp(1f, 0.25f, NightDarkness)
                * (Color.white + C("flash") * (flash * 2f));
        }

        /// <summary>The palette's tone at the game's level: hue from the palette, brightness from the game.</summary>
        private static Color Hue(Color palette, Color game, float boost)
        {
            // The 0.01 floor avoids dividing by zero for a black palette colour.
            float palBright = Mathf.Max(palette.grayscale, 0.01f);
            float gameBright = game.grayscale;
            // For example, palette (0.8, 0.4, 0.2) has grayscale ≈ 0.497. With a game grayscale of
            // 0.25 and boost 1, the factor is ≈ 0.503, giving about (0.40, 0.20, 0.10).
            var hue = palette * (gameBright / palBright * boost);
            hue.a = 1f;
            return hue;
        }

        private static bool IsNight(LightingManager manager)
        {
            // Counts as night only when the object is spawned, it is night, and the day/night
            // transition is over, so _nightBlend starts rising only after that transition.
            return manager != null && manager.Object != null && manager.Object.IsValid
                && manager.IsNight && !manager.IsTransition;
        }

        private float Flash()
        {
            // The second pulse fires 0.18 s after the first and sets the level back to 0.8.
            if (_secondPulseAt > 0f && Time.time >= _secondPulseAt)
            {
                _secondPulseAt = -1f;
                _flash = 0.8f;
            }

            // Decays at 7 per second, so a level of 1 reaches zero in about 0.14 s, just before
            // the second pulse.
            _flash = Mathf.Max(0f, _flash - Time.deltaTime * 7f);
            return _flash;
        }

        /// <summary>A lightning flash in two pulses, with thunder after the given delay.</summary>
        public void Lightning(float thunderDelay)
        {
            // Ignored while the weather is not rendering, so there is no flash and no thunder
            // then.
            if (!_active) return;
            _flash = 1f;
            _secondPulseAt = Time.time + 0.18f;
            StartCoroutine(Thunder(thunderDelay));
        }

        private IEnumerator Thunder(float delay)
        {
            // The delay is in scaled game time.
            yield return new WaitForSeconds(delay);
            if (_thunder == null)
            {
                // The array exists before the load finishes, so a second thunder coroutine does
                // not start another load. A slot that is still null is skipped below.
                _thunder = new AudioClip[1];
                yield return LoadMp3("weather_thunder.mp3", clip => _thunder[0] = clip);
            }

            if (_oneShots == null)
            {
                _oneShots = gameObject.AddComponent<AudioSource>();
                _oneShots.spatialBlend = 0f;
                _oneShots.playOnAwake = false;
            }

            // The mixer group is set whenever it is still unset, in case WeatherVolume.Mixer was
            // not yet available at creation.
            if (_oneShots.outputAudioMixerGroup == null)
                _oneShots.outputAudioMixerGroup = WeatherVolume.Mixer;
            var thunder = _thunder[Random.Range(0, _thunder.Length)];
            if (thunder != null)
                _oneShots.PlayOneShot(thunder, Mathf.Clamp01(1.1f - delay * 0.15f) * WeatherVolume.Value);
        }

        /// <summary>
        /// How much of the sun the clouds are blocking.
        /// </summary>
        private void ApplyCloudShade(LightingManager manager, Camera view)
        {
            if (_sun == null)
                return;

            // Cloud occlusion along the direction toward the sun.
            float measured = _clouds.Occlusion(view, -_sun.transform.forward);
            // Eased with a 1.5 s time constant so clouds passing the sun dim it gradually.
            _shade = Mathf.Lerp(_shade, measured, 1f - Mathf.Exp(-Time.deltaTime / 1.5f));

            // The game's shadow strength is recorded once, for scaling and for Restore.
            if (_shadowBase < 0f)
                _shadowBase = _sun.shadowStrength;
            // Multiplies the intensity ApplyLight set this frame. For example, shade 0.5 with
            // sunDisk 1 gives ×0.6, and sunDisk 0 adds a further ×0.35.
            _sun.intensity *= (1f - _shade * 0.8f) * Mathf.Lerp(0.35f, 1f, V("sunDisk"));
            // Shadows weaken by up to 75% under full cloud.
            _sun.shadowStrength = _shadowBase * (1f - _shade * 0.75f);

            // The game's night light is the moonlight: clouds darken it, a dark moon dims it, lightning brightens it,
            // and the 'moonLight' setting tints it.
            var night = manager != null ? manager.nightLight : null;
            // A new night light is adopted, and its intensity and colour are recorded as bases.
            if (night != _nightLight)
            {
                _nightLight = night;
                _nightBase = night != null ? night.intensity : -1f;
                _nightColorBase = night != null ? night.color : Color.white;
            }

            if (_nightLight != null)
            {
                // For example, base 0.5, shade 0, moonLight 1, NightDarkness 1 and no flash give
                // 0.5 × 0.04 = 0.02.
                _nightLight.intensity = _nightBase * (1f - _shade * 0.8f)
                    * Mathf.Max(0f, V("moonLight")) * Mathf.Lerp(1f, 0.04f, NightDarkness) * (1f + _flashNow);
                _nightLight.color = _nightColorBase * C("moonLight") * Color.Lerp(Color.white, C("flash"), Mathf.Clamp01(_flashNow));
            }

            // How visible the sun disk is: the sunDisk setting reduced by up to 90% by cloud
            // shade.
            _sunVisible = Mathf.Clamp01(V("sunDisk")) * (1f - _shade * 0.9f);

            // How strongly a visible sun sits near the horizon.
            float height = -_sun.transform.forward.y;
            // Peaks when the sun is at height 0.05 and reaches zero 0.3 away from that. For
            // example, height 0.2 gives 1 − 0.15 / 0.3 = 0.5, height -0.25 gives 0, and the result
            // is scaled by visibility.
            _lowSun = Mathf.Clamp01(1f - Mathf.Abs(height - 0.05f) / 0.3f) * _sunVisible;
        }

        private void ApplyFog()
        {
            // The game's fog is recorded on the first call after activation.
            if (!_fogCaptured)
            {
                _fogCaptured = true;
                _baseFog = RenderSettings.fog;
                _baseFogMode = RenderSettings.fogMode;
                _baseDensity = RenderSettings.fogDensity;
                _baseStart = RenderSettings.fogStartDistance;
                _baseEnd = RenderSettings.fogEndDistance;
            }

            float amount = Mathf.Clamp01(V("fog"));
            // Fog is on if the game had fog or the weather's fog amount is above 0.01.
            RenderSettings.fog = _baseFog || amount > 0.01f;

            // Branches on the current fog mode. In linear mode, the end distance goes from the
            // game's end (or 250 when that is 1 or less) down to 7. The start goes from the game's
            // start, or from the end when the game had no fog, down to 0. For example, amount 0.5
            // with game fog off and end 250 gives end 128.5 and start 125.
            if (RenderSettings.fogMode == FogMode.Linear)
            {
                float baseEnd = _baseEnd > 1f ? _baseEnd : 250f;
                RenderSettings.fogEndDistance = Mathf.Lerp(baseEnd, 7f, amount);
                RenderSettings.fogStartDistance = Mathf.Lerp(_baseFog ? _baseStart : baseEnd, 0f, amount);
            }
            else
            {
                // In the exponential modes, full weather fog adds 0.2 to the game's density.
                RenderSettings.fogDensity = _baseDensity + amount * 0.2f;
            }

            // Fog brightness follows the game's ambient light; for example, a maximum of 0.3 gives
            // 0.48, clamped to 0.03–1.
            float gameBrightness = Mathf.Clamp(RenderSettings.ambientLight.maxColorComponent * 1.6f, 0.03f, 1f);
            var fog = new Color(gameBrightness, gameBrightness, gameBrightness, 1f);
            var baseFog = RenderSettings.fogColor;
            var color = C("fog");
            // The weather's fog colour is rescaled so its brightest channel equals the game's
            // brightness.
            var weatherFog = color * (gameBrightness / Mathf.Max(color.maxColorComponent, 0.01f));
            // The game's fog colour is darkened so it is never brighter than the game's ambient
            // level.
            if (baseFog.maxColorComponent > gameBrightness)
                baseFog *= gameBrightness / baseFog.maxColorComponent;
            // "kept" blends the game's fog toward the weather's fog by fogBlend. "full" does the
            // same from the palette horizon at fog brightness, and A chooses between the two.
            Color kept = Color.Lerp(baseFog, weatherFog, Mathf.Clamp01(V("fogBlend")));
            Color full = Color.Lerp(Hue(_atmo.Horizon, fog, 1f), weatherFog, Mathf.Clamp01(V("fogBlend")));
            RenderSettings.fogColor = Color.Lerp(kept, full, A);
        }

        /// <summary>
        /// On the game's skybox the multipliers apply: each float and colour recorded when the skybox was adopted
        /// is scaled, colours are tinted towards the sky and fog colour, and lightning raises the brightness.
        /// </summary>
        private void ApplySky()
        {
            var sky = RenderSettings.skybox;
            // When a new skybox is adopted, the previous one gets its recorded values back first,
            // and then the new material's base values are recorded.
            if (sky != _sky)
            {
                RestoreSky();
                _sky = sky;
                if (sky != null)
                {
                    foreach (string word in SkyFloats)
                        if (sky.HasProperty(word))
                            _skyFloatBase[word] = sky.GetFloat(word);
                    foreach (string word in SkyColors)
                        if (sky.HasProperty(word))
                            _skyColorBase[word] = sky.GetColor(word);
                    LogSkyShader(sky);
                }
            }

            if (_sky == null)
                return;

            // Sky brightness from the weather, raised up to fourfold by a full flash.
            float brightness = V("sky") * (1f + _flashNow * 3f);
            // The sky colour drifts toward the fog colour by up to 60% with heavy fog and full
            // fogBlend.
            var color = Color.Lerp(C("sky"), C("fog"), Mathf.Clamp01(V("fog") * 1.5f) * Mathf.Clamp01(V("fogBlend")) * 0.6f);
            foreach (var pair in _skyFloatBase)
                _sky.SetFloat(pair.Key, pair.Value * brightness);
            foreach (var pair in _skyColorBase)
            {
                // When the skybox has none of the float properties, brightness goes into the
                // colours instead, so it is applied exactly once.
                var hued = pair.Value * color * (_skyFloatBase.Count == 0 ? brightness : 1f);
                // The material's original alpha is kept.
                hued.a = pair.Value.a;
                _sky.SetColor(pair.Key, hued);
            }
        }

        private void RestoreSky()
        {
            if (_sky != null)
            {
                foreach (var pair in _skyFloatBase)
                    _sky.SetFloat(pair.Key, pair.Value);
                foreach (var pair in _skyColorBase)
                    _sky.SetColor(pair.Key, pair.Value);
            }

            // The bases are cleared so the next adopted skybox records fresh values.
            _skyFloatBase.Clear();
            _skyColorBase.Clear();
            _sky = null;
        }

        /// <summary>Logged once per adopted skybox so an untested shader can be recognised in the log.</summary>
        private static void LogSkyShader(Material sky)
        {
            var words = new List<string>();
            var shader = sky.shader;
            // Lists every shader property name with its type.
            for (int i = 0; i < shader.GetPropertyCount(); i++)
                words.Add(shader.GetPropertyName(i) + ":" + shader.GetPropertyType(i));
            Log.Info("[Weather] Ciel du jeu : matériau " + sky.name + ", shader " + shader.name
                + " (" + string.Join(", ", words.ToArray()) + ").");
        }

        /// <summary>
        /// The whole screen's exposure, saturation, white balance, lift/gain, vignette and bloom, through a volume
        /// added once over the game's post settings. Everything is scaled by the filter strength, which uses a
        /// separate multiplier during meetings.
        /// </summary>
        private void ApplyExposure(LightingManager manager)
        {
            if (_volume == null)
            {
                // The volume's object survives scene loads and takes the game volume's layer, so
                // cameras that select volumes by layer mask pick it up too.
                var host = new GameObject("LycansWeatherVolume");
                Object.DontDestroyOnLoad(host);
                if (manager != null && manager.volume != null)
                    host.layer = manager.volume.gameObject.layer;
                _volume = host.AddComponent<Volume>();
                _volume.isGlobal = true;
                // The global volume has priority 50, so its overrides win over global volumes of
                // lower priority.
                _volume.priority = 50f;
                _volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
                _adjust = _volume.profile.Add<ColorAdjustments>(overrides: true);
                // Overrides switched off here leave colour filter, contrast, hue shift, tint,
                // gamma, centre and roundness to the game.
                _adjust.colorFilter.overrideState = false;
                _adjust.contrast.overrideState = false;
                _adjust.hueShift.overrideState = false;
                _whiteBalance = _volume.profile.Add<WhiteBalance>(overrides: true);
                _whiteBalance.tint.overrideState = false;
                _lift = _volume.profile.Add<LiftGammaGain>(overrides: true);
                _lift.gamma.overrideState = false;
                _bloom = _volume.profile.Add<Bloom>(overrides: true);
                _vignette = _volume.profile.Add<Vignette>(overrides: true);
                _vignette.center.overrideState = false;
                _vignette.rounded.overrideState = false;
            }

            // Restore sets the weight to 0, so it is set back to 1 on every active frame.
            _volume.weight = 1f;
            bool meeting = GameManager.LocalGameState == GameState.EGameState.Meeting;
            // Filter strength eases with a 0.8 s time constant toward Plugin.Filters, multiplied
            // by Plugin.FiltersMeeting during meetings.
            _filterStrength = Mathf.Lerp(_filterStrength, Plugin.Filters * (meeting ? Plugin.FiltersMeeting : 1f),
                1f - Mathf.Exp(-Time.deltaTime / 0.8f));
            float mul = _filterStrength;
            // Exposure drops by up to 0.9 at full NightDarkness and rises by 1.2 at a full flash,
            // all scaled by the filter strength.
            _adjust.postExposure.Override((V("exposure") - 0.9f * NightDarkness + _flashNow * 1.2f) * mul);
            // Saturation drops by up to 35 at full NightDarkness.
            _adjust.saturation.Override((V("saturation") - 35f * NightDarkness) * mul);

            float vignette = Mathf.Clamp01(V("vignette"));
            bool vignetting = vignette > 0.01f;
            // At a vignette value of 0.01 or less the overrides are off, so the game's own
            // vignette applies.
            _vignette.intensity.overrideState = vignetting;
            _vignette.color.overrideState = vignetting;
            _vignette.smoothness.overrideState = vignetting;
            if (vignetting)
            {
                // A heartbeat every 1.3 s: a main beat and a weaker second one 0.24 s later.
                float beat = Time.time % 1.3f;
                // Two Gaussian bumps 0.07 s wide, at 0 s and at 0.24 s with height 0.6. At beat 0
                // the envelope is about 1.
                float envelope = Mathf.Exp(-Mathf.Pow(beat / 0.07f, 2f)) + 0.6f * Mathf.Exp(-Mathf.Pow((beat - 0.24f) / 0.07f, 2f));
                // The pulse setting adds up to 0.12 on top of the base vignette.
                _vignette.intensity.value = Mathf.Clamp01(vignette + Mathf.Clamp01(V("pulse")) * 0.12f * envelope) * mul;
                _vignette.color.value = C("vignette");
                _vignette.smoothness.value = 0.6f;
            }

            // Bloom comes from a low visible sun plus lightning; for example, lowSun 0.5 with no
            // flash and full strength gives 0.7. At 0.02 or less the game's bloom settings are
            // left in place.
            float bloom = (_lowSun * 1.4f + _flashNow) * mul;
            _bloom.intensity.overrideState = bloom > 0.02f;
            _bloom.threshold.overrideState = bloom > 0.02f;
            _bloom.scatter.overrideState = bloom > 0.02f;
            if (bloom > 0.02f)
            {
                _bloom.intensity.value = bloom;
                _bloom.threshold.value = 0.85f;
                _bloom.scatter.value = 0.75f;
            }

            // White balance temperature is clamped to -100 to 100 before scaling.
            _whiteBalance.temperature.Override(Mathf.Clamp(V("whiteBalance"), -100f, 100f) * mul);

            var fogNow = C("fog");
            // The lift floor is the lift setting clamped to 0–0.5, scaled by the game's brightness
            // clamped to 0.15–1.
            float floor = Mathf.Clamp(V("lift"), 0f, 0.5f)
                * Mathf.Clamp(RenderSettings.ambientLight.maxColorComponent * 1.6f, 0.15f, 1f);
            bool night = IsNight(manager);
            // Night fades in and out with a 4 s time constant.
            _nightBlend = Mathf.Lerp(_nightBlend, night ? 1f : 0f, 1f - Mathf.Exp(-Time.deltaTime / 4f));
            var nightColor = C("night");
            // The night colour's offset from 0.85 per channel, times 0.15, becomes a small tint,
            // with the nightLift setting as the w component. All of it is scaled by nightBlend and
            // A.
            var nightLift = new Vector4((nightColor.r - 0.85f) * 0.15f, (nightColor.g - 0.85f) * 0.15f,
                (nightColor.b - 0.85f) * 0.15f, V("nightLift")) * (_nightBlend * A);
            // The night's colour is weaker where the weather's palette has less hold.
            nightColor = Color.Lerp(Color.white, nightColor, Mathf.Lerp(0.3f, 1f, A));
            // Lifts shadows toward the fog colour: each channel is shifted by its distance from
            // 0.5, times the floor and 0.6.
            var lift = new Vector4((fogNow.r - 0.5f) * floor * 0.6f, (fogNow.g - 0.5f) * floor * 0.6f,
                (fogNow.b - 0.5f) * floor * 0.6f, floor) + nightLift;
            // The luminance component is quartered; for example, a floor of 0.2 with no night lift
            // gives w = 0.05.
            lift.w *= 0.25f;
            _lift.lift.Override(lift * mul);
            // A twilight tint that follows the sun's height through sunset and dusk.
            var twilightTint = Color.white;
            if (_sun != null)
            {
                float height = -_sun.transform.forward.y;
                var day = new Color(1.12f, 0.88f, 0.72f);
                var civil = new Color(1.08f, 0.82f, 0.95f);
                var nautical = new Color(0.88f, 0.78f, 1.08f);
                // Piecewise tint by sun height. For example, 0.07 lies halfway between the day
                // tint and white, -0.03 lies halfway between the civil and day tints, -0.27 lies
                // halfway between white and the nautical tint, and anything below -0.35 is white.
                Color setting = height > 0.12f ? Color.white
                    : height > 0.02f ? Color.Lerp(day, Color.white, (height - 0.02f) / 0.1f)
                    : height > -0.08f ? Color.Lerp(civil, day, (height + 0.08f) / 0.1f)
                    : height > -0.2f ? Color.Lerp(nautical, civil, (height + 0.2f) / 0.12f)
                    : Color.Lerp(Color.white, nautical, Mathf.Clamp01((height + 0.35f) / 0.15f));
                twilightTint = Color.Lerp(Color.white, setting, Mathf.Clamp01(V("twilight")));
            }
            // The gain is the night colour (weighted by nightBlend) times the twilight tint, faded
            // toward white by the filter strength.
            var gain = Color.Lerp(Color.white, Color.Lerp(Color.white, nightColor, _nightBlend) * twilightTint, mul);
            // Converted to offsets around zero, with no change to luminance.
            _lift.gain.Override(new Vector4(gain.r - 1f, gain.g - 1f, gain.b - 1f, 0f));
        }

        private void ApplyParticles()
        {
            Camera camera = ViewCamera();
            // Without a camera, nothing is placed and no particle systems are created this frame.
            if (camera == null)
                return;

            if (_rain == null)
                _rain = CreatePrecipitation("WeatherRain", false);
            if (_snow == null)
                _snow = CreatePrecipitation("WeatherSnow", true);

            float drift = V("wind");
            // Rain starts 14 units above the camera and falls at 22 per second; snow starts 10
            // units above and falls at 1.6 per second. Wind drifts both on x, and on z at 30% of
            // that.
            Place(_rain, camera, 14f, V("rain"), new Vector3(drift, -22f, drift * 0.3f));
            Place(_snow, camera, 10f, V("snow"), new Vector3(drift, -1.6f, drift * 0.3f));

            // Snow takes the weather's snow colour each frame, at alpha 0.9.
            var main = _snow.main;
            Color fall = C("snow");
            fall.a = 0.9f;
            main.startColor = fall;

            // Embers and wisps: ground-level glowing particles, created the first time they are wanted
            // and kept from then on.
            if (V("embers") >= 1f || _embers != null)
            {
                if (_embers == null) _embers = CreateGlow("WeatherEmbers", wisp: false);
                // Embers spawn 2 units below the camera and rise at 0.9 per second.
                Place(_embers, camera, -2f, V("embers"), new Vector3(drift * 0.3f, 0.9f, drift * 0.1f));
                Tint(_embers, C("embers"));
            }
            if (V("wisps") >= 0.1f || _wisps != null)
            {
                if (_wisps == null) _wisps = CreateGlow("WeatherWisps", wisp: true);
                // A wisps value below 0.1 means none; anything above is raised to at least 1, so
                // Place's cutoff below one per second does not switch small values off.
                Place(_wisps, camera, -0.4f, V("wisps") < 0.1f ? 0f : Mathf.Max(1f, V("wisps")),
                    new Vector3(0.1f, 0.05f, 0.1f));
                Tint(_wisps, C("wisps"));
            }
        }

        private static void Tint(ParticleSystem ps, Color c)
        {
            var main = ps.main;
            // Alpha is forced to 1; the fade comes from the colour-over-lifetime gradient.
            c.a = 1f;
            main.startColor = c;
        }

        /// <summary>Embers and wisps: glowing motes in a low box around the camera, sharing the snow's texture;
        /// they differ in size, life span and drift.</summary>
        private ParticleSystem CreateGlow(string name, bool wisp)
        {
            var host = new GameObject(name);
            Object.DontDestroyOnLoad(host);
            var ps = host.AddComponent<ParticleSystem>();
            // Stopped and cleared so it is configured from an empty state and starts fresh at Play
            // below.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = wisp ? new ParticleSystem.MinMaxCurve(7f, 11f) : new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startSpeed = 0f;                                                  // they drift on the noise module, not by a fixed launch
            main.startSize = wisp ? new ParticleSystem.MinMaxCurve(0.25f, 0.5f) : new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            // Particle caps: 80 wisps or 1500 embers.
            main.maxParticles = wisp ? 80 : 1500;

            // A low horizontal box around the camera: the particles move with the player going through the level.
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Wisps fill a taller box (2.5 high) than embers (0.5 high).
            shape.scale = wisp ? new Vector3(40f, 2.5f, 40f) : new Vector3(34f, 0.5f, 34f);

            // Drift in world space, set each frame by Place; noise adds a gentle wandering.
            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = wisp ? 0.8f : 0.5f;
            noise.frequency = wisp ? 0.15f : 0.6f;

            // Each mote fades in and fades away.
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var ramp = new Gradient();
            // Motes fade in over the first 10% of their life (embers) or 25% (wisps), hold at 0.8
            // or 0.9 from 70%, and fade out by the end.
            ramp.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, wisp ? 0.25f : 0.1f),
                    new GradientAlphaKey(wisp ? 0.9f : 0.8f, 0.7f),
                    new GradientAlphaKey(0f, 1f)
                });
            fade.color = ramp;

            // Wisps change size over their life, embers stay constant.
            if (wisp)
            {
                var grow = ps.sizeOverLifetime;
                grow.enabled = true;
                // The size curve scales the start size over the lifetime.
                grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.6f),
                    new Keyframe(0.3f, 1f),
                    new Keyframe(0.6f, 0.8f),
                    new Keyframe(1f, 1.1f)));
            }

            var renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.material = Material(snow: true);          // shares the snow's soft round texture
            // Render queue 3160 draws the glows after rain and snow, which use 3150.
            renderer.material.renderQueue = 3160;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;

            ps.Play();
            return ps;
        }

        private static void Place(ParticleSystem ps, Camera camera, float height, float rate, Vector3 velocity)
        {
            // The emitter follows the camera each frame, offset vertically by the height; a
            // negative height puts it below the camera.
            ps.transform.position = camera.transform.position + Vector3.up * height;
            var emission = ps.emission;
            // Below one particle per second the emission is switched off outright.
            emission.rateOverTime = rate < 1f ? 0f : rate;
            var drift = ps.velocityOverLifetime;
            drift.x = velocity.x;
            drift.y = velocity.y;
            drift.z = velocity.z;
        }

        private ParticleSystem CreatePrecipitation(string name, bool snow)
        {
            var host = new GameObject(name);
            Object.DontDestroyOnLoad(host);
            var ps = host.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Rain lives 1.4 s and snow lives 9 s, unless a collision ends them sooner.
            main.startLifetime = snow ? 9f : 1.4f;
            main.startSpeed = 0f;
            main.startSize = snow ? new ParticleSystem.MinMaxCurve(0.05f, 0.12f) : new ParticleSystem.MinMaxCurve(0.025f, 0.04f);
            main.startColor = snow ? new Color(1f, 1f, 1f, 0.9f) : new Color(0.75f, 0.8f, 0.9f, 0.45f);
            // Particle caps: 6000 snowflakes or 9000 raindrops.
            main.maxParticles = snow ? 6000 : 9000;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(snow ? 44f : 36f, 0.5f, snow ? 44f : 36f);

            // Fall and wind drift in world space, set each frame by Place.
            var drift = ps.velocityOverLifetime;
            drift.enabled = true;
            drift.space = ParticleSystemSimulationSpace.World;

            if (snow)
            {
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.6f;
                noise.frequency = 0.3f;
            }

            // Particles collide with the world and end on the first hit.
            var hit = ps.collision;
            hit.enabled = true;
            hit.type = ParticleSystemCollisionType.World;
            hit.mode = ParticleSystemCollisionMode.Collision3D;
            hit.quality = ParticleSystemCollisionQuality.Medium;
            // Losing the whole lifetime on a hit kills the particle at its first collision. Only
            // static world colliders are used.
            hit.lifetimeLoss = 1f;
            hit.enableDynamicColliders = false;

            var renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.material = Material(snow);
            renderer.material.renderQueue = 3150;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            if (snow)
            {
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
            }
            else
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;   // rain is visibly falling
                // Stretched billboards make rain streaks whose length follows the fall speed.
                renderer.velocityScale = 0.03f;
                renderer.lengthScale = 1.5f;
            }

            ps.Play();
            return ps;
        }

        private static Material Material(bool snow)
        {
            const int size = 32;
            // Each call builds a new 32×32 texture and a new material.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // u and v run from -1 to 1, sampled at pixel centres.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    // Snow is a round disc fading from the centre. Rain is a narrow streak, zero
                    // where |u| is 0.625 or more, tapering along v.
                    float alpha = snow
                        ? Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v))
                        : Mathf.Clamp01(1f - Mathf.Abs(u) * 1.6f) * Mathf.Clamp01(1f - Mathf.Abs(v));
                    // Squaring the alpha softens the edges.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha * alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();

            // Falls back to the URP unlit particle shader when Sprites/Default is not found.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Particles/Unlit");
            return new Material(shader) { mainTexture = tex };
        }

        private static Camera ViewCamera()
        {
            // The local player's camera is used when it is active and enabled; otherwise
            // Camera.main, which may be null.
            var local = PlayerController.Local;
            var camera = local != null && local.LocalCameraHandler != null
                ? local.LocalCameraHandler.LocalCamera
                : null;
            return camera != null && camera.isActiveAndEnabled ? camera : Camera.main;
        }

        private void ApplyAudio()
        {
            // Loop returns null when the resource is missing, and Fade ignores a null source.
            if (_rainAudio == null)
                _rainAudio = Loop("weather_rain.wav");
            if (_windAudio == null)
                _windAudio = Loop("weather_wind.wav");

            Fade(_rainAudio, V("rainVolume"));
            Fade(_windAudio, V("windVolume"));
        }

        private static void Fade(AudioSource source, float volume)
        {
            if (source == null)
                return;
            if (source.outputAudioMixerGroup == null)
                source.outputAudioMixerGroup = WeatherVolume.Mixer;
            // For example, a rainVolume of 1 with WeatherVolume.Value 0.5 gives 0.6 × 0.5 = 0.3.
            source.volume = Mathf.Clamp01(volume) * 0.6f * WeatherVolume.Value;
            // The loop is started above 0.001 and stopped at or below it, so a silent loop does
            // not keep playing.
            if (source.volume > 0.001f && !source.isPlaying)
                source.Play();
            else if (source.volume <= 0.001f && source.isPlaying)
                source.Stop();
        }

        private AudioSource Loop(string file)
        {
            var clip = LoadWav(file);
            if (clip == null)
                return null;
            var source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.spatialBlend = 0f;            // not positional: heard the same everywhere
            source.playOnAwake = false;
            source.volume = 0f;
            source.outputAudioMixerGroup = WeatherVolume.Mixer;
            return source;
        }

        private static IEnumerator LoadMp3(string file, Action<AudioClip> done)
        {
            // The MP3 is copied from the assembly resources to a temporary file so that
            // UnityWebRequest can load it from a file URL.
            string path = Path.Combine(AudioBank.TempDir, file);
            using (var stream = typeof(WeatherRenderer).Assembly.GetManifestResourceStream("LycansAudio." + file))
            {
                if (stream == null)
                {
                    Log.Warning("[Weather] Son introuvable : " + file);
                    yield break;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var output = File.Create(path))
                    stream.CopyTo(output);
            }

            // Backslashes become forward slashes to form a valid file URL.
            using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path.Replace("\\", "/"), AudioType.MPEG))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Log.Warning("[Weather] Lecture de " + file + " impossible : " + request.error);
                    yield break;
                }

                // The callback runs only when the request succeeds.
                done(DownloadHandlerAudioClip.GetContent(request));
            }
        }

        // Reads 16-bit PCM samples from an embedded WAV resource.
        private static AudioClip LoadWav(string file)
        {
            using (var stream = typeof(WeatherRenderer).Assembly.GetManifestResourceStream("LycansAudio." + file))
            {
                if (stream == null)
                {
                    Log.Warning("[Weather] Son introuvable : " + file);
                    return null;
                }

                var reader = new BinaryReader(stream);
                // Skips the 12-byte RIFF header (RIFF id, size, WAVE id) before walking the
                // chunks.
                reader.ReadBytes(12);
                int channels = 1;
                int rate = 22050;
                while (stream.Position < stream.Length)
                {
                    // Each chunk starts with a four-character id and a 32-bit little-endian
                    // length.
                    string tag = new string(reader.ReadChars(4));
                    int length = reader.ReadInt32();
                    if (tag == "fmt ")
                    {
                        // Skips the format code, reads the channel count and sample rate, and
                        // skips the rest of the fmt chunk (length − 8 bytes).
                        reader.ReadInt16();
                        channels = reader.ReadInt16();
                        rate = reader.ReadInt32();
                        reader.ReadBytes(length - 8);
                    }
                    else if (tag == "data")
                    {
                        // Sample count is the byte length divided by 2; for example, 88200 bytes
                        // of stereo data give 44100 samples, or 22050 frames per channel.
                        int count = length / 2;
                        var samples = new float[count];
                        for (int i = 0; i < count; i++)
                            samples[i] = reader.ReadInt16() / 32768f;
                        var clip = AudioClip.Create(file, count / channels, channels, rate, false);
                        clip.SetData(samples, 0);
                        return clip;
                    }
                    else
                    {
                        reader.ReadBytes(length);
                    }
                }
            }

            // Returns null when the stream has no data chunk.
            return null;
        }

        public void ClearGround()
        {
            // Clears the snow that has built up on the ground.
            _ground.ClearSnow();
        }

        private void Restore()
        {
            // Marks rendering inactive first, so Lightning is ignored from here on.
            _active = false;

            if (_sun != null)
                _sun.intensity = _sunBase;
            if (_fogCaptured)
            {
                RenderSettings.fog = _baseFog;
                RenderSettings.fogMode = _baseFogMode;
                RenderSettings.fogDensity = _baseDensity;
                RenderSettings.fogStartDistance = _baseStart;
                RenderSettings.fogEndDistance = _baseEnd;
                // Clearing the flag makes the next activation record the game's fog again.
                _fogCaptured = false;
            }

            if (_sky != null && _sunSizeBase >= 0f)
                _sky.SetFloat("_SunSize", _sunSizeBase);
            if (_sun != null && _shadowBase >= 0f)
                _sun.shadowStrength = _shadowBase;
            if (_nightLight != null && _nightBase >= 0f)
            {
                _nightLight.intensity = _nightBase;
                _nightLight.color = _nightColorBase;
            }

            // Shade is reset so the next activation starts with the sun unshaded.
            _shade = 0f;
            RestoreSky();
            _dome.Hide();
            _cumulus.Hide();
            // The volume is kept but weighted to 0; ApplyExposure sets the weight back to 1.
            if (_volume != null)
                _volume.weight = 0f;
            // Emission is stopped for every particle system, and particles already alive finish
            // their lifetimes.
            foreach (var ps in new[] { _rain, _snow, _embers, _wisps })
                if (ps != null)
                {
                    var emission = ps.emission;
                    emission.rateOverTime = 0f;
                }
            // Fading to 0 also stops the rain and wind loops.
            Fade(_rainAudio, 0f);
            Fade(_windAudio, 0f);
            _clouds.Hide();
            // A fog bank amount of 0 removes the fog bank.
            _ground.UpdateFogBank(ViewCamera(), 0f, 1f, Color.white, 0f);
        }
    }
}
