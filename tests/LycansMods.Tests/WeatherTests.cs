/*
 * Tests the weather mod through its hooks, its config entries and the objects it places in the
 * scene. Every test body runs inside Weather(). That helper snapshots the six draw weights and six
 * other settings, turns weather on with half-second transitions and a draw at night and in the
 * morning, and switches the Halloween season off. Afterwards it puts every value back, forces
 * clear weather and returns to Pregame. Force sets a weather type and then advances frames so
 * transitions can finish. The assertions read the results: sun, fog, colour grading, particles,
 * sounds, terrain layers, walking speed, AppDomain data, the afterlife vote and the volume slider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.Weather;
using LycansMods.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;

namespace LycansMods.Tests
{
    public class WeatherTests
    {
        /// <summary>
        /// The order matters: Weather() takes these as entries 0 to 5, so its fixed settings begin
        /// at index 6.
        /// </summary>
        private static readonly string[] WeightKeys = { "Clair", "Pluie", "Orage", "Brouillard", "Neige", "Nuageux" };

        public WeatherTests() => Game.Start();

        private static ConfigEntry<T> Config<T>(string section, string key) => Game.Config<T>("lycans.weather", section, key);
        private static ConfigEntry<bool> Active => Config<bool>("Général", "Active");
        private static Light Sun => GameManager.LightingManager.directionalLight;
        private static T Scene<T>(string name) where T : Component => UnityEngine.Object.FindObjectsOfType<T>(true).First(c => c.name == name);
        private static AudioSource[] Sounds => BepInEx.Bootstrap.Chainloader.PluginInfos["lycans.weather"].Instance.GetComponents<AudioSource>();
        private static void Force(WeatherType type, int frames = 0) { WeatherHooks.Force((int)type); Game.Run("frames " + frames); }

        /// <summary>Weather on with short transitions, Halloween's season off; settings put back, clear weather after.</summary>
        private static void Weather(Action test)
        {
            ConfigEntryBase[] entries = WeightKeys.Select(w => (ConfigEntryBase)Config<int>("Poids", w)).Concat(new ConfigEntryBase[]
            {
                Active, Config<float>("Général", "TransitionSecondes"), Config<bool>("Général", "TirageChaqueNuit"),
                Config<int>("Général", "SeuilPasNeigePourcent"), Game.Config<bool>("lycans.halloween", "Général", "Active"),
                Config<bool>("Général", "TirageChaqueMatin"),
            }).ToArray();
            // BoxedValue stores every entry untyped, so one loop in the finally block can restore
            // ints, floats and bools alike.
            object[] saved = entries.Select(e => e.BoxedValue).ToArray();
            try
            {
                // Index map: 6 is Active, 7 is TransitionSecondes, 8 is TirageChaqueNuit, 9 is
                // SeuilPasNeigePourcent, 10 is Halloween's Active and 11 is TirageChaqueMatin.
                // Entry 9 is left unchanged here.
                entries[6].BoxedValue = true;
                entries[7].BoxedValue = 0.5f;
                entries[10].BoxedValue = false;
                entries[11].BoxedValue = true;
                Game.Run("frames 1");
                test();
            }
            finally
            {
                // Clear weather is forced before the settings are restored, so the next test does
                // not start with this test's weather still in place.
                WeatherHooks.Force((int)WeatherType.Clear);
                for (int i = 0; i < entries.Length; i++) entries[i].BoxedValue = saved[i];
                Game.Run("state Pregame");
            }
        }

        /// <summary>The way the local player walks in that many frames with W held.</summary>
        private static float Walked(int frames)
        {
            Transform body = Game.Player("1").transform;
            // The walk is summed frame by frame rather than measured from start to end, so a
            // curving path still counts its full length.
            float way = 0f;
            Game.Run("hold W");
            for (int i = 0; i < frames; i++)
            {
                Vector3 from = body.position;
                Game.Run("frames 1");
                way += Vector3.Distance(from, body.position);
            }
            // Releasing W and running five more frames lets the player come to rest before any
            // later measurement.
            Game.Run("hold W off", "frames 5");
            return way;
        }

        [Fact]
        public void DayAndNightChangesDrawAWeightedWeatherPendingFirst() => Weather(() =>
        {
            // Only fog has any weight (100 out of a total of 100), so every weighted draw must
            // give fog.
            foreach (string w in WeightKeys) Config<int>("Poids", w).Value = w == "Brouillard" ? 100 : 0;
            Game.Round();
            // The clock passes noon, 3 and 7. That crosses night and then morning, so at least one
            // draw happens.
            Game.Clock(12f, 3f, 7f);
            Assert.Equal((int)WeatherType.Fog, WeatherHooks.Current);

            // ForceNext queues snow, and the next draw (at 19) takes it instead of rolling the
            // weights.
            WeatherHooks.ForceNext((int)WeatherType.Snow);
            Game.Clock(19f);
            Assert.Equal((int)WeatherType.Snow, WeatherHooks.Current);

            // With night draws off, moving to 19 draws nothing. The weather drawn at 7 is still
            // fog, so fog is what must remain.
            Config<bool>("Général", "TirageChaqueNuit").Value = false;
            Game.Clock(7f, 19f);
            Assert.Equal((int)WeatherType.Fog, WeatherHooks.Current);
        });

        [Fact]
        public void ForceSetsTheWeatherNowAndCurrentIsOffWithoutIt() => Weather(() =>
        {
            Active.Value = false;
            Game.Run("frames 1");
            // Choosing Storm from the admin menu turns Active back on by itself, which the next
            // assertion checks.
            Game.Admin("Orage");
            Assert.True(Active.Value);
            Assert.Equal((int)WeatherType.Storm, WeatherHooks.Current);

            Active.Value = false;
            Game.Run("frames 1");
            // Once Active is off, Current reports -1 rather than the last weather.
            Assert.Equal(-1, WeatherHooks.Current);
        });

        [Fact]
        public void LightFogAndFiltersEaseToThePresetThenBack() => Weather(() =>
        {
            Game.Round();
            Game.Clock(12f);
            // 150 frames leave the half-second transition time to finish before the preset values
            // are read.
            Force(WeatherType.Rain, 150);
            var adjust = (ColorAdjustments)Scene<Volume>("LycansWeatherVolume").profile.components.First(c => c is ColorAdjustments);
            Assert.InRange(Sun.intensity, 0.01f, 0.31f);
            Assert.True(RenderSettings.fog);
            Assert.InRange(adjust.saturation.value, -5.05f, -4.8f); // -10 × 50 %

            Game.Run("state Meeting", "frames 250");
            Assert.InRange(adjust.saturation.value, -1.6f, -1.45f); // × 30 % in the meeting

            Active.Value = false;
            // With the mod off, 400 frames bring the sun back to full intensity and the volume's
            // weight down to zero.
            Game.Run("frames 400");
            Assert.Equal(1f, Sun.intensity);
            Assert.Equal(0f, Scene<Volume>("LycansWeatherVolume").weight);
        });

        [Fact]
        public void RainFallsAndSoundsRoundTheCamera() => Weather(() =>
        {
            Force(WeatherType.Rain, 150);
            ParticleSystem rain = Scene<ParticleSystem>("WeatherRain");
            // The range leaves a little room below the full rain emission rate.
            Assert.InRange(rain.emission.rateOverTimeMultiplier, 1780f, 1800f);
            Assert.True(rain.isPlaying);
            // The emitter is expected to sit 14 units above the local camera, compared to two
            // decimal places.
            Assert.Equal(Game.Player("1").LocalCameraHandler.LocalCamera.transform.position.y + 14f, rain.transform.position.y, 2);
            Assert.True(Sounds.First(s => s.clip.name == "weather_rain.wav").isPlaying);
            Assert.True(Scene<Transform>("WeatherSky").gameObject.activeSelf);
        });

        [Fact]
        public void StormFlashesAndThunders() => Weather(() =>
        {
            Game.Round();
            Force(WeatherType.Storm, 50);
            float flash = 0f, before = Sun.intensity;
            bool thunder = false;
            // Each frame, the sun's intensity is divided by the previous frame's value to measure
            // a flash. Thunder only counts once a jump of more than double has been seen and a
            // non-looping sound is playing, so the looping rain or wind sounds never satisfy it.
            // The loop gives up after 1500 frames.
            for (int i = 0; i < 1500 && !thunder; i++)
            {
                Game.Run("frames 1");
                flash = Math.Max(flash, Sun.intensity / before);
                before = Sun.intensity;
                thunder = flash > 2f && Sounds.Any(s => !s.loop && s.isPlaying);
            }
            Assert.True(thunder);
        });

        [Fact]
        public void BadWeatherSlowsPlayers() => Weather(() =>
        {
            Game.Round();
            Force(WeatherType.Clear);
            float clear = Walked(50);
            Force(WeatherType.Snow);
            // Snow must cut the 50-frame walk to 80 % of the clear-weather walk, to three decimal
            // places. For example, 10 units walked in clear weather should become 8 in snow.
            Assert.Equal(clear * 0.8f, Walked(50), 3);
        });

        [Fact]
        public void FootstepsOnSnowSoundLikeSnow() => Weather(() =>
        {
            // The setting is lowered to 1. After 150 frames of snow, the stone footstep is then
            // replaced by a snow step while the wood footstep is left untouched.
            Config<int>("Général", "SeuilPasNeigePourcent").Value = 1;
            Force(WeatherType.Snow, 150);
            Transform alice = Game.Player("1").transform;
            AudioManager.PlayAndFollow("FOOTSTEP_STONE_1", alice, AudioManager.MixerTarget.SFX, 10f, 1f);
            AudioManager.PlayAndFollow("FOOTSTEP_WOOD_1", alice, AudioManager.MixerTarget.SFX, 10f, 1f);
            // Sounds played with PlayAndFollow become children of the player's transform, so their
            // names can be read from there.
            string[] sounds = alice.Cast<Transform>().Select(t => t.name).ToArray();
            Assert.Contains(sounds, s => s.StartsWith("WEATHER_SNOWSTEP_"));
            Assert.Contains("FOOTSTEP_WOOD_1", sounds);
            Assert.DoesNotContain("FOOTSTEP_STONE_1", sounds);
        });

        [Fact]
        public void SnowCoversTheGroundUntilThePregame() => Weather(() =>
        {
            TerrainData ground = Scene<Terrain>("Terrain").terrainData;
            Color grass = ground.detailPrototypes[0].healthyColor;
            Force(WeatherType.Snow, 500);
            // The mod appends a snow layer and a wet layer after the map's own ground layer.
            Assert.Equal(new[] { "Ground", "LycansSnow", "LycansWet" }, ground.terrainLayers.Select(l => l.name));
            // GetAlphamaps returns a [y, x, layer] array that Cast flattens with the layer index
            // last. With three layers, i % 3 == 1 therefore picks the snow layer's weights.
            Assert.True(ground.GetAlphamaps(0, 0, 16, 16).Cast<float>().Where((w, i) => i % 3 == 1).Max() > 0f);
            Assert.NotEqual(grass, ground.detailPrototypes[0].healthyColor);
            Assert.True(Scene<ParticleSystem>("WeatherFogBank").emission.rateOverTimeMultiplier > 0f);

            Force(WeatherType.Clear);
            Game.Run("state Pregame");
            int layers = ground.alphamapLayers;
            // The layer count is read again, so the modulus stays correct however many layers
            // remain. Every ground weight must be back at 1.
            Assert.All(ground.GetAlphamaps(0, 0, 16, 16).Cast<float>().Where((w, i) => i % layers == 0), w => Assert.Equal(1f, w));
            // The grass colour must return to within 0.01 of the colour read before the snow.
            Assert.True(((Vector4)(ground.detailPrototypes[0].healthyColor - grass)).magnitude < 0.01f);
        });

        [Fact]
        public void ColdIsPublishedAndMakesBreathVisible() => Weather(() =>
        {
            // Any override already in place is saved and put back in the finally block, so the
            // test does not wipe one set elsewhere.
            object hunt = AppDomain.CurrentDomain.GetData("lycans.weather.temperatureOverride");
            WeatherHooks.OverrideTemperature(() => -10f);
            try
            {
                Game.Round();
                Game.Run("frames 250");
                // After 250 frames, the published temperature must equal the forced -10 to within
                // one decimal place.
                Assert.Equal(-10f, (float)AppDomain.CurrentDomain.GetData("lycans.weather.temperature"), 1);
                Assert.True(Scene<ParticleSystem>("WeatherBreath").isPlaying);
            }
            finally { AppDomain.CurrentDomain.SetData("lycans.weather.temperatureOverride", hunt); }
        });

        [Fact]
        public void DeadPlayersVoteTheNextWeather() => Weather(() =>
        {
            var reports = new List<string>();
            var apply = (Action<string, string, string, long>)AppDomain.CurrentDomain.GetData("lycans.achievements.apply");
            // The existing apply callback is wrapped, so reports are recorded and still forwarded.
            // The finally block republishes the original callback.
            Achievements.Publish((op, key, value, n) => { reports.Add(op + " " + key); apply?.Invoke(op, key, value, n); });
            GameObject box = GameObject.Find("LycansAfterlifeMenu").transform.Find("Box").gameObject;
            try
            {
                Game.Round();
                Force(WeatherType.Clear);
                Game.Clock(12f);
                // The roles are set before the kill, so the dead player is a villager and a wolf
                // is still alive.
                Game.Player("1").Role = PlayerController.PlayerRole.Villager;
                Game.Player("2").Role = PlayerController.PlayerRole.Wolf;
                Assert.False(box.activeSelf);
                Game.Run("kill 1", "frames 1");
                Assert.True(box.activeSelf);
                Assert.Contains(Translations.Text("PROCHAINE MÉTÉO · VOTE GRATUIT", "NEXT WEATHER · FREE VOTE"), box.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text));
                string rain = Translations.Text("Pluie", "Rain");
                // One click is a free vote. The box then shows the weather's name with a count of
                // 1.
                Game.Run("click " + rain, "frames 1");

                Assert.Contains("inc afterlife_votes", reports);
                Assert.Contains(rain + " · 1", box.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text));
                // At nightfall, the voted weather is taken instead of a weighted draw.
                Game.Clock(19f);
                Assert.Equal((int)WeatherType.Rain, WeatherHooks.Current);

                Game.Run("state End");
                // After the End state, the player's vote reads back as 0, and Pregame hides the
                // box again.
                Assert.Equal(0, ModNetworkHub.Carrier.GetComponent<WeatherVoteState>().Vote(Game.Player("1").Index));
                Game.Run("state Pregame", "frames 1");
                Assert.False(box.activeSelf);
            }
            finally { Achievements.Publish(apply); }
        });

        [Fact]
        public void SettingsGetAWeatherVolumeSlider() => Weather(() =>
        {
            Game.Run("settings", "frames 1");
            try
            {
                // The weather row is looked up in the same container as the game's ambience volume
                // slider.
                Transform row = Scene<SettingsUI>("SettingsUI").ambienceVol.transform.parent.parent.Find("LycansWeatherVolume");
                Assert.Equal(Translations.Text("Météo", "Weather"), row.GetComponentInChildren<TMP_Text>().text);
                row.GetComponentInChildren<Slider>().value = 0.5f;
                // Moving the slider stores its value straight into PlayerPrefs, which is cleared
                // again in the finally block.
                Assert.Equal(0.5f, PlayerPrefs.GetFloat("LYCANS_MOD_VOLUME_WEATHER"));

                Force(WeatherType.Rain, 150);
                // The rain volume is expected to be the product 0.7 × 0.6 × 0.5 = 0.21, compared
                // to two decimal places.
                Assert.Equal(0.7f * 0.6f * 0.5f, Sounds.First(s => s.clip.name == "weather_rain.wav").volume, 2);
            }
            finally
            {
                PlayerPrefs.DeleteKey("LYCANS_MOD_VOLUME_WEATHER");
                Game.Run("settings off");
            }
        });

        [Fact]
        public void PresetsComeFromTheFilesAndAPreviewShowsLocally() => Weather(() =>
        {
            // tests/…/Assets/weather/*.json beside the plug-ins: Cloudy's wind volume and one sky colour changed.
            var presets = (Dictionary<string, Dictionary<string, float>>)AppDomain.CurrentDomain.GetData("lycans.weather.presets");
            Assert.Equal((0.2f, -10f, 8f), (presets["Cloudy"]["windVolume"], presets["Rain"]["speed"], presets["HalloweenCursedStorm"]["lightning"]));
            Assert.Equal(0.22f, ((Dictionary<string, float>)AppDomain.CurrentDomain.GetData("lycans.weather.atmosphere"))["k0.cloud.b"]);

            Active.Value = false;
            // With the mod off, the preview key alone shows snow locally. It is reset to -1 in the
            // finally block so no preview is left running.
            AppDomain.CurrentDomain.SetData("lycans.weather.preview", (int)WeatherType.Snow);
            try
            {
                Game.Run("frames 150");
                Assert.InRange(Scene<ParticleSystem>("WeatherSnow").emission.rateOverTimeMultiplier, 890f, 900f);
            }
            finally { AppDomain.CurrentDomain.SetData("lycans.weather.preview", -1); }
        });
    }
}
