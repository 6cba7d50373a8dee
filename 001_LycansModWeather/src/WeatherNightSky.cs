/*
 * Draws two camera-following night-sky effects: an aurora built from three animated ribbon
 * curtains, and shooting stars emitted one at a time from a particle system. Update is the only
 * entry point. It reduces the night factor by cloud cover and passes the result to UpdateAurora
 * and UpdateStars. Each effect's object is created lazily the first time it is needed, kept across
 * scene loads and reused afterwards; the aurora is deactivated rather than destroyed when it fades
 * out. The aurora's vertex and colour arrays are allocated once in BuildAurora and rewritten in
 * place every frame.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace LycansMod.Weather
{
    internal sealed class WeatherNightSky
    {
        /// <summary>
        /// The mesh holds Curtains × (Segments + 1) × 2 vertices, that is 3 × 49 × 2 = 294, with a
        /// stride of 98 vertices per curtain.
        /// </summary>
        private const int Curtains = 3;
        private const int Segments = 48;

        private GameObject _aurora;
        private Mesh _mesh;
        private Vector3[] _vertices;
        private Color[] _colors;
        private Material _auroraMaterial;
        private ParticleSystem _stars;
        /// <summary>
        /// Time.time from which the next shooting star may be emitted; it starts at 0, so the first
        /// eligible call emits at once.
        /// </summary>
        private float _nextStar;

        public void Update(Camera camera, float night, float clouds, float aurora, float starsPerMinute)
        {
            if (camera == null)
            {
                return;
            }
            // With clouds at 0, clearSky is 1; at 0.5 it is 0.3; from about 0.714 upward it is 0,
            // which hides both effects.
            float clearSky = Mathf.Clamp01(1f - clouds * 1.4f);
            // The aurora also scales by the clamped aurora amount, while the stars use only night
            // and clear sky.
            UpdateAurora(camera, night * clearSky * Mathf.Clamp01(aurora));
            UpdateStars(camera, night * clearSky, starsPerMinute);
        }

        private void UpdateAurora(Camera camera, float strength)
        {
            // The noise input advances 0.008 per second, so activity drifts slowly. Noise below
            // 0.15 maps to 0 and above 0.85 maps to 1, so the aurora waxes and wanes by itself
            // even at full strength.
            float activity = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.85f, Mathf.PerlinNoise(Time.time * 0.008f, 3.7f)));
            strength *= activity;
            if (_aurora == null)
            {
                // The mesh is not built until strength first exceeds the threshold, so a night
                // with no aurora allocates nothing.
                if (strength < 0.02f)
                {
                    return;
                }
                BuildAurora();
            }
            bool visible = strength > 0.02f;
            if (_aurora.activeSelf != visible)
            {
                _aurora.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }

            // Re-centring on the camera each frame keeps the curtains at a fixed distance whatever
            // the player's position.
            _aurora.transform.position = camera.transform.position;
            float time = Time.time;
            int stride = (Segments + 1) * 2;
            for (int curtain = 0; curtain < Curtains; curtain++)
            {
                // Each further curtain sits 18 units farther out, 7 higher and 8 taller; curtain 2
                // has radius 186, base 52 and height 66.
                float radius = 150f + curtain * 18f;
                float baseHeight = 38f + curtain * 7f;
                float height = 50f + curtain * 8f;
                for (int segment = 0; segment <= Segments; segment++)
                {
                    float u = segment / (float)Segments;
                    // The arc spans −55° to +55° around +Z, plus a slow sway of at most ±0.15
                    // radians.
                    float angle = Mathf.Lerp(-55f, 55f, u) * Mathf.Deg2Rad + Mathf.Sin(time * 0.05f + curtain) * 0.15f;
                    float wave = Mathf.Sin(u * 9f + time * (0.35f + curtain * 0.1f) + curtain * 2f) * 10f
                        + Mathf.Sin(u * 23f - time * 0.6f) * 3f;
                    Vector3 bottom = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (radius + wave)
                        + Vector3.up * (baseHeight + Mathf.Sin(u * 5f + time * 0.2f + curtain) * 6f);
                    float shimmer = 0.65f + 0.35f * Mathf.PerlinNoise(u * 6f + curtain * 10f, time * 0.3f);
                    // edgeFade is 0 at both ends and 1 at u = 0.5, so each curtain tapers out at
                    // its ends.
                    float edgeFade = Mathf.Sin(u * Mathf.PI);
                    // An even index is a bottom vertex and the following odd index is the top one,
                    // matching the layout that BuildAurora triangulates.
                    int index = curtain * stride + segment * 2;
                    _vertices[index] = bottom;
                    // Shimmer lies between 0.65 and 1, so the top rises by 1.06 to 1.2 times the
                    // curtain height.
                    _vertices[index + 1] = bottom + Vector3.up * height * (0.8f + 0.4f * shimmer);
                    // The front curtain is weighted 0.9 and the two behind it 0.55.
                    float alpha = strength * edgeFade * shimmer * (curtain == 0 ? 0.9f : 0.55f);
                    // The bottom is green and the top pink-violet at half alpha; the colours blend
                    // across each quad.
                    _colors[index] = new Color(0.35f, 1f, 0.6f, alpha);
                    _colors[index + 1] = new Color(0.9f, 0.45f, 0.85f, alpha * 0.5f);
                }
            }
            _mesh.vertices = _vertices;
            _mesh.colors = _colors;
            // The vertices move every frame, so the bounds are recalculated to keep culling in
            // step with the new shape.
            _mesh.RecalculateBounds();
        }

        /// <summary>
        /// This must run before UpdateAurora writes into _vertices, _colors and _mesh, because it
        /// allocates all three.
        /// </summary>
        private void BuildAurora()
        {
            _aurora = new GameObject("WeatherAurora");
            Object.DontDestroyOnLoad(_aurora);

            int stride = (Segments + 1) * 2;
            _vertices = new Vector3[Curtains * stride];
            _colors = new Color[_vertices.Length];
            Vector2[] uvs = new Vector2[_vertices.Length];
            // There are two triangles per segment per curtain: 3 × 48 × 6 = 864 indices.
            int[] triangles = new int[Curtains * Segments * 6];
            int next = 0;
            for (int curtain = 0; curtain < Curtains; curtain++)
            {
                for (int segment = 0; segment <= Segments; segment++)
                {
                    int index = curtain * stride + segment * 2;
                    uvs[index] = new Vector2(segment / (float)Segments, 0f);
                    uvs[index + 1] = new Vector2(segment / (float)Segments, 1f);
                    // The last column has no neighbour to its right; skipping it also keeps quads
                    // from joining one curtain to the next.
                    if (segment != Segments)
                    {
                        // The quad is split into (bottom, top, next bottom) and (top, next top,
                        // next bottom).
                        triangles[next++] = index;
                        triangles[next++] = index + 1;
                        triangles[next++] = index + 2;
                        triangles[next++] = index + 1;
                        triangles[next++] = index + 3;
                        triangles[next++] = index + 2;
                    }
                }
            }

            _mesh = new Mesh
            {
                name = "Aurora",
                vertices = _vertices,
                colors = _colors,
                uv = uvs,
                triangles = triangles
            };
            _aurora.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer renderer = _aurora.AddComponent<MeshRenderer>();

            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Repeat;
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float v = (y + 0.5f) / 64f;
                    // Alpha ramps up over the bottom twelfth, then decays as (1 − v)^1.6 toward
                    // the top; at v = 0.5 it is about 0.33.
                    float vertical = Mathf.Clamp01(v * 12f) * Mathf.Pow(1f - v, 1.6f);
                    // The product of the two sines gives vertical rays whose factor ranges from
                    // 0.2 to 1.0 across x.
                    float rays = 0.6f + 0.4f * Mathf.Sin(x * 0.9f) * Mathf.Sin(x * 0.37f + 1f);
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(vertical * rays * 1.4f));
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();

            // Sprites/Default multiplies the texture by vertex colour, so the per-vertex alpha set
            // each frame fades the texture. Queue 3050 draws after ordinary transparent objects at
            // 3000 and before the stars at 3060.
            _auroraMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = texture,
                renderQueue = 3050
            };
            renderer.sharedMaterial = _auroraMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private void UpdateStars(Camera camera, float visibility, float perMinute)
        {
            // Below this visibility nothing is created and _nextStar is not advanced, so a star
            // can appear right away once the sky clears.
            if (visibility < 0.05f || perMinute <= 0f)
            {
                return;
            }
            if (_stars == null)
            {
                _stars = CreateStars();
            }
            _stars.transform.position = camera.transform.position;
            if (Time.time < _nextStar)
            {
                return;
            }
            // The delay averages 60 / perMinute seconds; at 4 per minute it falls between 4.5 and
            // 25.5 seconds.
            _nextStar = Time.time + Random.Range(0.3f, 1.7f) * 60f / perMinute;

            float azimuth = Random.Range(0f, Mathf.PI * 2f);
            // Stars start on a sphere of radius 190 around the camera, between 25° and 70° above
            // the horizon.
            float elevation = Random.Range(25f, 70f) * Mathf.Deg2Rad;
            Vector3 offset = new Vector3(
                Mathf.Cos(azimuth) * Mathf.Cos(elevation),
                Mathf.Sin(elevation),
                Mathf.Sin(azimuth) * Mathf.Cos(elevation)) * 190f;
            // All stars share one downward direction whose horizontal heading rotates very slowly
            // with time, so stars close together in time fall roughly in parallel.
            Vector3 direction = new Vector3(
                Mathf.Cos(Time.time * 0.002f + 1f),
                -0.55f,
                Mathf.Sin(Time.time * 0.002f + 1f)).normalized;
            // There is a 6% chance of a fireball: slow, large, long-lived and warmer in colour.
            bool fireball = Random.value < 0.06f;

            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                position = camera.transform.position + offset,
                velocity = direction * (fireball ? 35f : Random.Range(110f, 170f)),
                startSize = fireball ? 4.5f : Random.Range(0.6f, 1.1f),
                startLifetime = fireball ? Random.Range(2.5f, 3.5f) : Random.Range(0.35f, 0.7f),
                startColor = fireball
                    ? new Color(1f, 0.92f, 0.75f, visibility)
                    : new Color(0.95f, 0.97f, 1f, visibility * 0.9f),
                applyShapeToPosition = false
            };
            // Exactly one particle is emitted per call; the system's own emission is disabled.
            _stars.Emit(emit, 1);
        }

        /// <summary>
        /// Creates the shooting-star system with no automatic emission, so particles come only from
        /// Emit in UpdateStars.
        /// </summary>
        private static ParticleSystem CreateStars()
        {
            GameObject holder = new GameObject("WeatherShootingStars");
            Object.DontDestroyOnLoad(holder);
            ParticleSystem system = holder.AddComponent<ParticleSystem>();
            // The system is stopped and cleared so nothing plays while its modules are being
            // configured.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            // World simulation keeps particles already emitted from moving when the holder follows
            // the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.maxParticles = 50;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = false;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha fades in over the first 15% of life, eases to 0.8 by 60% and fades out by the
            // end, multiplied by the start colour's alpha.
            gradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0.8f, 0.6f),
                    new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = gradient;

            ParticleSystem.TrailModule trails = system.trails;
            trails.enabled = true;
            trails.lifetime = 0.25f;
            // Trail width tapers from 1 at the head to 0 at the tail.
            trails.widthOverTrail = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
            trails.inheritParticleColor = true;

            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // The dot is fully opaque at the centre and transparent at 16 pixels out; the
                    // power of 2.5 sharpens the falloff.
                    float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f;
                    pixels[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - distance), 2.5f));
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();

            Material material = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = texture,
                renderQueue = 3060
            };
            ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.material = material;
            renderer.trailMaterial = material;
            // Stretch mode elongates each particle along its velocity, so fast ordinary stars look
            // longer than slow fireballs.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.06f;
            renderer.lengthScale = 1f;
            renderer.maxParticleSize = 1f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;

            system.Play();
            return system;
        }
    }
}
