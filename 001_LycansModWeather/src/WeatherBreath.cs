/*
 * Shows breath puffs from every living player when the temperature passed to Update is below 4.
 * All puffs go through one world-space particle system that is built on first need and whose
 * automatic emission is off. Update clears its per-player timing table and returns when it is warm
 * or PlayerLookup.Ready is false. Otherwise it works out a cold factor and a light level, checks
 * each player's next puff time in _next, and calls Puff when that time is due. Puff emits a small
 * burst at the mouth, and the particle count and alpha grow with the cold.
 */
using System.Collections.Generic;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Weather
{
    /// <summary>Souffle visible des joueurs par temps froid.</summary>
    internal sealed class WeatherBreath
    {
        /// <summary>
        /// Threshold in the same units as the temperature passed to Update. At or above it there is
        /// no breath. It is also the zero point of the cold ramp.
        /// </summary>
        private const float ColdBelow = 4f;

        /// <summary>
        /// Maps a player index to the Time.time of that player's next puff. It is rebuilt from
        /// scratch after every warm spell.
        /// </summary>
        private readonly Dictionary<int, float> _next = new Dictionary<int, float>();
        /// <summary>
        /// Created by the first cold Update and marked DontDestroyOnLoad, so it is reused across
        /// scenes.
        /// </summary>
        private ParticleSystem _particles;

        public void Update(float temperature)
        {
            if (temperature >= ColdBelow || !PlayerLookup.Ready)
            {
                // Dropping the table discards indices of players who have left. When the cold
                // comes back, each player also gets a fresh random start delay.
                _next.Clear();
                return;
            }

            if (_particles == null)
                _particles = Create();

            // Cold rises from 0 at 4 to 1 at -8 or lower. For example, a temperature of 1 gives 3
            // / 12 = 0.25.
            float cold = Mathf.Clamp01((ColdBelow - temperature) / 12f);
            // Breath brightness follows the ambient light, times 1.8 and kept within [0.12, 1], so
            // it darkens at night without turning black. An ambient maximum of 0.3 gives 0.54.
            float light = Mathf.Clamp(RenderSettings.ambientLight.maxColorComponent * 1.8f, 0.12f, 1f);
            var local = PlayerController.Local;
            PlayerRegistry.ForEach(p =>
            {
                if (p == null || p.IsDead)
                {
                    return;
                }

                if (!_next.TryGetValue(p.Index, out float next))
                {
                    // A player seen for the first time waits a random 0 to 3 seconds, so players
                    // do not all puff on the same frame.
                    _next[p.Index] = next = Time.time + Random.Range(0f, 3f);
                }

                if (Time.time < next)
                {
                    return;
                }

                // The next puff comes 2.6 to 3.8 seconds later, and one second sooner when
                // MovementAction equals 2.
                _next[p.Index] = Time.time + Random.Range(2.6f, 3.8f) - (p.MovementAction == 2 ? 1f : 0f);
                Puff(p, cold, light, p == local);
            });
        }

        private void Puff(PlayerController player, float cold, float light, bool local)
        {
            float scale = player.transform.lossyScale.y;
            Vector3 forward = player.transform.forward;
            // The mouth sits 2.0 units up for a wolf and 1.55 otherwise, plus 0.22 forward. Both
            // offsets scale with the player's world Y scale, so resized models still line up.
            Vector3 mouth = player.transform.position
                + Vector3.up * (player.IsWolf ? 2.0f : 1.55f) * scale + forward * 0.22f * scale;
            // With cold at 0.25, count is round(4.25) = 4 particles and alpha is 0.235. For the
            // local player, alpha drops to 0.6 of that, which is 0.141.
            int count = Mathf.RoundToInt(Mathf.Lerp(3, 8, cold));
            float alpha = Mathf.Lerp(0.18f, 0.40f, cold) * (local ? 0.6f : 1f);
            for (int i = 0; i < count; i++)
            {
                var emit = new ParticleSystem.EmitParams
                {
                    position = mouth + Random.insideUnitSphere * 0.03f,
                    velocity = forward * Random.Range(0.45f, 0.8f)
                        + Vector3.up * Random.Range(0.02f, 0.12f) + Random.insideUnitSphere * 0.06f,
                    startSize = Random.Range(0.06f, 0.11f) * scale,
                    startLifetime = Random.Range(0.9f, 1.5f),
                    startColor = new Color(light, light, light * 1.02f, alpha),
                    rotation = Random.Range(0f, 360f),
                };
                // Emitting one particle per call with its own EmitParams gives each particle its
                // own random position, velocity, size, lifetime and rotation.
                _particles.Emit(emit, 1);
            }
        }

        private static ParticleSystem Create()
        {
            var obj = new GameObject("WeatherBreath");
            Object.DontDestroyOnLoad(obj);
            var ps = obj.AddComponent<ParticleSystem>();
            // The freshly added system is stopped and cleared before its modules are configured,
            // and it only starts with the Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.maxParticles = 600;
            // A small negative gravity modifier makes puffs drift slowly upward.
            main.gravityModifier = -0.01f;

            var emission = ps.emission;
            // With emission off, particles appear only through Emit in Puff.
            emission.enabled = false;

            var sizeOverLifetime = ps.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Multiplies startSize by 0.5 at birth, 1.6 at 40% of the lifetime and 3 at death, so
            // each puff spreads out as it fades.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.5f), new Keyframe(0.4f, 1.6f), new Keyframe(1f, 3f)));

            var colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var fade = new Gradient();
            // Over the lifetime, alpha goes from 0.9 to 0.6 to 0. This multiplies the alpha set in
            // startColor by Puff.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.6f, 0.35f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(fade);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.08f;
            noise.frequency = 1.2f;

            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // Drag slows the forward launch velocity, so puffs stop near the mouth instead of
            // flying off.
            limit.drag = 2.2f;

            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // d is the pixel's distance from the centre, measured in radii.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f;
                    float a = Mathf.Clamp01(1f - d);
                    // The cubed falloff makes a soft round dot. At d = 0.5 alpha is 0.125, and
                    // corners past one radius are fully transparent.
                    pixels[y * 32 + x] = new Color(1f, 1f, 1f, a * a * a);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();

            var renderer = obj.GetComponent<ParticleSystemRenderer>();
            // Queue 3140 draws breath after the cloud layers (3100) and the cumulus sprites
            // (3090).
            renderer.material = new Material(Shader.Find("Sprites/Default")) { mainTexture = texture, renderQueue = 3140 };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            ps.Play();
            return ps;
        }
    }
}
