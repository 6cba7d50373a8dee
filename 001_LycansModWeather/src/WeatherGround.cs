/*
 * Makes the ground follow the weather. UpdateGround turns per-frame weather inputs into three
 * static amounts: snow, wetness and dryness. Once per active scene, it appends a generated snow
 * layer and a generated wet layer to each active terrain that has painted layers, after saving
 * that terrain's layers, alphamaps and detail prototypes. A terrain's alphamaps and grass colours
 * are repainted only when the applied values drift past a threshold, and matching scenery
 * renderers are tinted through one shared property block. ClearSnow and a scene change put the
 * saved data back, while UpdateFogBank separately drives one persistent particle system that
 * follows the camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using LycansMods.Shared;
using Log = LycansMods.Shared.Log;

namespace LycansMod.Weather
{
    /// <summary>
    /// The ground itself reacts to climate: snowfall settles into terrain snow layers (texture
    /// blended onto the terrain's alphamaps, so it follows the relief), rain wets them, dry
    /// weather bakes the grass and the season tints it. Scenery named after trees, rocks and
    /// the like is frosted while snow lies. Terrains without painted layers are skipped.
    /// </summary>
    internal sealed class WeatherGround
    {
        /// <summary>
        /// Built on the first call that has a camera and kept across scene loads by
        /// DontDestroyOnLoad.
        /// </summary>
        private ParticleSystem _bank;
        /// <summary>
        /// Reused for every frosted renderer: Frost reads each renderer's current block into it
        /// before overwriting the two colour properties.
        /// </summary>
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Shared by all terrains and scenes; Paint finds its channel by reference with
        /// Array.IndexOf, so this exact instance must be the one placed in each terrain's layer
        /// array.
        /// </summary>
        private static TerrainLayer _snowLayer;
        private static TerrainLayer _wetLayer;
        /// <summary>
        /// Name of the scene whose terrains carry the extra layers; null after ClearSnow, which
        /// makes the next EnsureSnowTerrains rescan.
        /// </summary>
        private string _snowScene;
        /// <summary>
        /// Static, so the unexpected-layer warning in Paint is logged once per run even though
        /// Paint can be reached every frame.
        /// </summary>
        private static bool _layerWarned;

        /// <summary>0 bare ground -> 1 snow thick enough to erase the terrain's own detail.</summary>
        public static float SnowAmount { get; private set; }

        /// <summary>0 dry ground -> 1 soaked and glistening. Rain drives it; it dries slowly afterwards.</summary>
        public static float WetAmount { get; private set; }

        /// <summary>0 damp earth -> 1 sun-baked and powdery. Dry weather grows it, rain resets it.</summary>
        public static float Dryness { get; private set; }

        /// <summary>
        /// The airborne dust, as a bank of billboarded puffs along the air, with height: the bank
        /// sits on the lowest ground seen under the camera.
        /// </summary>
        public void UpdateFogBank(Camera camera, float density, float thickness, Color color, float wind)
        {
            if (camera == null) return;
            if (_bank == null) _bank = CreateBank();
            ParticleSystem.EmissionModule emission = _bank.emission;
            // Below 0.02 the bank only stops emitting; puffs already alive finish their 18–28 s
            // lifetime and fade out.
            if (density < 0.02f)
            {
                emission.rateOverTime = 0f;
                _bankGroundY = float.NaN;          // so a later fog starts from fresh ground
                return;
            }
            RaycastHit hit;
            if (Physics.Raycast(camera.transform.position, Vector3.down, out hit, 80f, ~0,
                QueryTriggerInteraction.Ignore))
            {
                // Latch on the lowest ground seen under the camera, so the bank doesn't climb with it.
                _bankGroundY = float.IsNaN(_bankGroundY) ? hit.point.y : Mathf.Min(_bankGroundY, hit.point.y);
            }
            // With no hit yet, for example with nothing within 80 units below, fall back to 1.7
            // below the camera; later hits can only lower this value, never raise it.
            if (float.IsNaN(_bankGroundY)) _bankGroundY = camera.transform.position.y - 1.7f;
            thickness = Mathf.Max(1f, thickness);
            // The box shape is centred on the transform, so raising the centre by 0.45 of the
            // thickness puts the bottom 0.05 of it below the latched ground: thickness 10 spans
            // from 0.5 below to 9.5 above.
            _bank.transform.position = new Vector3(camera.transform.position.x,
                _bankGroundY + thickness * 0.45f, camera.transform.position.z);
            ParticleSystem.ShapeModule shape = _bank.shape;
            shape.scale = new Vector3(130f, thickness, 130f);
            // Rate is linear in density: 0.5 gives 90 puffs a second. At 180 a second with
            // lifetimes up to 28 s, the 3000-particle cap set in CreateBank can be reached.
            emission.rateOverTime = 180f * density;
            // Example: an ambient maximum component of 0.3 gives a tint of 0.51, so the fog colour
            // is roughly halved.
            float tint = Mathf.Clamp(RenderSettings.ambientLight.maxColorComponent * 1.7f,
                0.06f, 1.1f);                       // black at night, white in the sun
            ParticleSystem.MainModule main = _bank.main;
            // Alpha is 0.45 × clamp(density + 0.15): density 0.3 gives 0.2025, and any density of
            // 0.85 or more gives the full 0.45.
            main.startColor = new Color(color.r * tint, color.g * tint, color.b * tint,
                0.45f * Mathf.Clamp01(density + 0.15f));
            ParticleSystem.VelocityOverLifetimeModule velocity = _bank.velocityOverLifetime;
            // World-space drift: sideways at 35% of the wind, plus a constant 0.15 along z, so
            // puffs move even in calm air.
            velocity.x = wind * 0.35f;
            velocity.z = 0.15f;
        }

        private static ParticleSystem CreateBank()
        {
            var go = new GameObject("WeatherFogBank");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var system = go.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            // World simulation space leaves each puff where it was born while UpdateFogBank moves
            // the emitter with the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(18f, 28f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(12f, 24f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 3000;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            ParticleSystem.RotationOverLifetimeModule spin = system.rotationOverLifetime;
            spin.enabled = true;
            spin.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            ParticleSystem.ColorOverLifetimeModule colorLife = system.colorOverLifetime;
            colorLife.enabled = true;
            // Alpha ramps in over the first quarter of a puff's life and out over the last 30%, so
            // puffs neither pop in nor vanish; the white colour keys leave the startColor tint
            // unchanged.
            colorLife.color = new Gradient()
            {
                colorKeys = new[]
                {
                    new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f),
                },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                    new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f),
                },
            };
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.material = PuffMaterial();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Measured as a fraction of the viewport, so a puff close to the camera can grow to
            // three times the screen size.
            renderer.maxParticleSize = 3f;
            renderer.sortingFudge = 0f;
            // Queued 120 past the standard transparent queue, so the bank draws after ordinary
            // transparent geometry.
            renderer.material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 120;
            system.Play();
            return system;
        }

        /// <summary>
        /// An irregular soft blossom: a few overlapping blobs in the middle give the puff a body
        /// instead of a single round spot, so overlaps read as clouds, not as a grid.
        /// </summary>
        private static Material PuffMaterial()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
            };
            // The fixed seed gives the same six blobs, and so the same texture, on every run.
            var rng = new System.Random(7);
            var blobs = new Vector3[6];
            for (int i = 0; i < blobs.Length; i++)
                blobs[i] = new Vector3((float)rng.NextDouble() * 1.2f - 0.6f,
                    (float)rng.NextDouble() * 1.2f - 0.6f, 0.35f + (float)rng.NextDouble() * 0.35f);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped to −1..1 across the texture.
                    var p = new Vector2((x + 0.5f) / 64f * 2f - 1f, (y + 0.5f) / 64f * 2f - 1f);
                    float a = 0f;
                    foreach (Vector3 blob in blobs)
                        a = Mathf.Max(a, Mathf.Clamp01(
                            1f - Vector2.Distance(p, new Vector2(blob.x, blob.y)) / blob.z));
                    // An overall radial fade reaches zero at the unit circle, so edges and corners
                    // stay transparent and the clamped square never shows.
                    a *= Mathf.Clamp01(1f - p.magnitude);
                    // Squaring softens the falloff: a value of 0.5 becomes an alpha of 0.25.
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, a * a);
                }
            texture.SetPixels(pixels);
            texture.Apply();
            return new Material(Shader.Find("Sprites/Default")) { mainTexture = texture };
        }

        /// <summary>
        /// Advances snow cover, wetness and dryness by the frame's weather, then repaints the
        /// terrain layers, the grass and the frost where they have drifted from what is shown.
        /// At zero amount the original ground returns.
        /// </summary>
        public void UpdateGround(float snowPerMinute, bool snowing, float wetPerMinute, bool raining,
            float temperature, Color season)
        {
            // The season is kept in a static field because Grass reads it from there; a season
            // change alone forces a grass repaint below.
            bool seasonChanged = season != _season;
            _season = season;
            float delta = Time.deltaTime;
            float snowBefore = SnowAmount;
            float wetBefore = WetAmount;
            // Snow grows at snowPerMinute per 60 s, otherwise it melts at 1/150 per second.
            // Example: 0.5 per minute reaches full cover in two minutes, and full cover melts away
            // in 150 s.
            SnowAmount = snowing && snowPerMinute > 0f
                ? Mathf.Min(1f, SnowAmount + snowPerMinute / 60f * delta)
                : Mathf.Max(0f, SnowAmount - delta / 150f);
            // Wetness dries from full in 240 s. Below, dryness goes from zero to full in 300 s of
            // cold, snow-free weather, empties in 60 s of rain, and holds between 10° and 16°.
            WetAmount = raining && wetPerMinute > 0f
                ? Mathf.Min(1f, WetAmount + wetPerMinute / 60f * delta)
                : Mathf.Max(0f, WetAmount - delta / 240f);
            // Dryness: rain resets it quickly; otherwise it grows below 10° on snow-free ground
            // and slowly falls above 16°.
            if (raining)
                Dryness = Mathf.Max(0f, Dryness - delta / 60f);
            else if (temperature < 10f && SnowAmount <= 0f)
                Dryness = Mathf.Min(1f, Dryness + delta / 300f);
            else if (temperature > 16f)
                Dryness = Mathf.Max(0f, Dryness - delta / 400f);

            // Skips all work when snow, wetness and dryness are zero and no season tint is active
            // or changing. Because the previous snow and wet values are checked too, the frame on
            // which either of them reaches zero still passes and repaints bare ground.
            if (SnowAmount <= 0f && snowBefore <= 0f && WetAmount <= 0f && wetBefore <= 0f
                && Dryness <= 0f && season.a <= 0f && !seasonChanged) return;

            // Must run before any painting, because it appends the layers and records the
            // originals; it does real work only when the active scene's name changes.
            EnsureSnowTerrains();
            // Frost whitens the named scenery in step with the snow cover.
            if (Mathf.Abs(_frostApplied - SnowAmount) >= 0.02f
                || (SnowAmount <= 0f && _frostApplied > 0f))
            {
                // _frostApplied starts at −1, so the first pass always calls Frost; the zero case
                // catches a final melt step smaller than 0.02.
                Frost(SnowAmount);
            }
            foreach (SnowTerrain terrain in _snowTerrains)
            {
                // The thresholds keep full alphamap rewrites rare: melting at 1/150 per second
                // crosses 0.04 about every 6 s. Applied values start at −1, so each new terrain is
                // painted on its first pass.
                bool weatherChanged = Mathf.Abs(terrain.Applied - SnowAmount) >= 0.04f
                    || Mathf.Abs(terrain.AppliedWet - WetAmount) >= 0.04f
                    || (SnowAmount <= 0f && terrain.Applied > 0f)
                    || (WetAmount <= 0f && terrain.AppliedWet > 0f);
                if (weatherChanged) Paint(terrain, SnowAmount, WetAmount);
                // Grass is repainted after any terrain repaint, on a season change, or once
                // dryness drifts by 0.05, which is 15 s of drying at 1/300 per second.
                if (weatherChanged || seasonChanged || Mathf.Abs(terrain.AppliedDry - Dryness) >= 0.05f)
                    PaintGrass(terrain, SnowAmount, WetAmount, Dryness);
            }
        }

        /// <summary>Forget the layers (scene change). Terrain data outlives a scene in memory.</summary>
        public void ClearSnow()
        {
            SnowAmount = 0f;
            WetAmount = 0f;
            Dryness = 0f;
            // Restores before the list is cleared, since the list holds the only saved originals.
            foreach (SnowTerrain terrain in _snowTerrains) Restore(terrain);
            _snowTerrains.Clear();
            // Removes the property blocks from the recorded renderers before their lists are
            // emptied.
            Frost(0f);
            _frosted.Clear();
            _frostBase.Clear();
            _snowScene = null;
        }

        /// <summary>
        /// Wear the snow and wet layers on whatever terrains are active, once per scene; the
        /// previous scene's terrains are restored first.
        /// </summary>
        private void EnsureSnowTerrains()
        {
            string scene = SceneManager.GetActiveScene().name;
            // Keyed on the active scene's name; while it matches, the recorded terrains are reused
            // as they are.
            if (_snowScene == scene) return;
            foreach (SnowTerrain terrain in _snowTerrains) Restore(terrain);
            _snowTerrains.Clear();
            _snowScene = scene;

            // Both layers are built on first need and then shared by every terrain in every scene.
            if (_snowLayer == null)
                _snowLayer = new TerrainLayer { diffuseTexture = SnowTexture(),
                    tileSize = new Vector2(5f, 5f), smoothness = 0.15f, metallic = 0f, name = "LycansSnow" };
            if (_wetLayer == null)
                _wetLayer = new TerrainLayer { diffuseTexture = WetTexture(),
                    tileSize = new Vector2(4f, 4f), smoothness = 0.6f, metallic = 0f, name = "LycansWet" };
            foreach (Terrain t in Terrain.activeTerrains)
            {
                TerrainData data = t != null ? t.terrainData : null;
                if (data == null || data.alphamapLayers == 0) continue;
                // Originals are captured before the layer array changes; the detail prototypes are
                // copied into new objects, so the saved set is separate from the ones later
                // assigned.
                var one = new SnowTerrain
                {
                    Data = data,
                    OriginalLayers = data.terrainLayers,
                    OriginalMaps = data.GetAlphamaps(0, 0, data.alphamapWidth, data.alphamapHeight),
                    OriginalDetails = CopyDetails(data.detailPrototypes),
                };
                int w = data.alphamapWidth, h = data.alphamapHeight;
                // Snow holds on flat ground and slides off slopes steeper than about 28°.
                one.Flatness = new float[h, w];
                // Different seeds give independent snow and wet patterns, each identical on every
                // scan.
                one.Patches = PatchNoise(w, h, 11);
                one.WetPatches = PatchNoise(w, h, 23);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        one.Flatness[y, x] = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(28f, 45f, data
                            .GetSteepness((x + 0.5f) / w, (y + 0.5f) / h)));
                // The extra layers are appended after the originals, so the original channel
                // indices don't move; Paint reads the channel count back from the data rather than
                // assuming it.
                var layers = new TerrainLayer[one.OriginalLayers.Length + 2];
                one.OriginalLayers.CopyTo(layers, 0);
                layers[layers.Length - 2] = _snowLayer;
                layers[layers.Length - 1] = _wetLayer;
                data.terrainLayers = layers;
                _snowTerrains.Add(one);
            }

            FindFrostTargets();
            Log.Info("[Weather] Neige au sol : " + _snowTerrains.Count
                + " terrain(s) (couche de neige ajoutée).");
        }

        /// <summary>Snow blobs with irregular edges, sparing steep slopes; wet patches under them.</summary>
        private static void Paint(SnowTerrain terrain, float snow, float wet)
        {
            // Applied values are recorded before any early return, so a terrain that fails the
            // layer check is not tried again until the weather drifts past the threshold.
            terrain.Applied = snow;
            terrain.AppliedWet = wet;
            // With no snow and no wetness, the saved weights are written back, with zeros in the
            // added channels.
            if (snow <= 0f && wet <= 0f) { terrain.Data.SetAlphamaps(0, 0, Padded(terrain)); return; }
            int rows = terrain.OriginalMaps.GetLength(0);
            int columns = terrain.OriginalMaps.GetLength(1);
            int original = terrain.OriginalMaps.GetLength(2);
            TerrainLayer[] layers = terrain.Data.terrainLayers;
            int channels = terrain.Data.alphamapLayers;
            int snowIndex = Array.IndexOf(layers, _snowLayer);
            int wetIndex = Array.IndexOf(layers, _wetLayer);
            // Both added layers must map to existing channels, and the saved weights must fit in
            // them, before anything is written.
            if (snowIndex < 0 || wetIndex < 0 || snowIndex >= channels || wetIndex >= channels
                || original > channels)
            {
                if (!_layerWarned)
                {
                    _layerWarned = true;
                    Log.Warning("[Weather] Sol : couches inattendues (" + original + " d'origine, "
                        + channels + " au total, neige=" + snowIndex + ", mouillé=" + wetIndex
                        + ") : sol non peint.");
                }
                return;
            }
            // A new array starts at zero, so any channel not written below stays empty.
            var maps = new float[rows, columns, channels];
            float coverage = Mathf.SmoothStep(0f, 1f, snow);
            float wetness = Mathf.SmoothStep(0f, 1f, wet);
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < columns; x++)
                {
                    float patch = terrain.Patches[y, x];
                    float flat = terrain.Flatness[y, x];
                    // Example: coverage 0.5 and patch 0.3 give clamp(0.8 − 0.18) = 0.62, which at
                    // full flatness becomes about 0.60. Low patch values fill first, and at full
                    // coverage every flat texel reaches 0.97.
                    float snowWeight = Mathf.Clamp01(coverage * 1.6f - patch * 0.6f) * flat * 0.97f;
                    // Wetness fills what snow leaves, half as much on the steepest ground and at
                    // most 0.8: wetness 1, wet patch 0.5, flat ground and no snow give 1.1 clamped
                    // to 1, then 0.8.
                    float wetWeight = Mathf.Clamp01(wetness * 1.5f - terrain.WetPatches[y, x] * 0.8f)
                        * Mathf.Lerp(0.5f, 1f, flat) * 0.8f * (1f - snowWeight);
                    // The original weights are scaled by the remainder, so a texel whose saved
                    // weights sum to 1 still sums to 1: with 0.6 snow and 0.1 wet, the originals
                    // share 0.3.
                    float keep = 1f - snowWeight - wetWeight;
                    for (int l = 0; l < original; l++)
                        maps[y, x, l] = terrain.OriginalMaps[y, x, l] * keep;
                    maps[y, x, snowIndex] += snowWeight;
                    maps[y, x, wetIndex] += wetWeight;
                }
            terrain.Data.SetAlphamaps(0, 0, maps);
        }

        private static float[,,] Padded(SnowTerrain terrain)
        {
            float[,,] original = terrain.OriginalMaps;
            int channels = terrain.Data.alphamapLayers;
            int layers = original.GetLength(2);
            // Returns the saved array itself when the counts match; otherwise copies it into a
            // zero-filled array with the extra channels left empty.
            if (channels == layers) return original;
            int rows = original.GetLength(0);
            int columns = original.GetLength(1);
            var result = new float[rows, columns, channels];
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < columns; x++)
                    for (int l = 0; l < layers && l < channels; l++)
                        result[y, x, l] = original[y, x, l];
            return result;
        }

        /// <summary>
        /// Seeded smooth drifts across the terrain, so the patches look like wind banks rather
        /// than per-texel noise. Deterministic per seed.
        /// </summary>
        private static float[,] PatchNoise(int w, int h, int seed)
        {
            var result = new float[h, w];
            var rng = new System.Random(seed);
            // A 24 × 24 grid of cells with 25 × 25 random corner values, blended bilinearly with
            // smoothstep weights.
            const int cells = 24;
            var lattice = new float[(cells + 1) * (cells + 1)];
            for (int i = 0; i < lattice.Length; i++) lattice[i] = (float)rng.NextDouble();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // x/w is below 1, so cx is at most 23 and cx + 1 at most 24, which keeps every
                    // lookup inside the lattice.
                    float fx = x / (float)w * cells, fy = y / (float)h * cells;
                    int cx = (int)fx, cy = (int)fy;
                    float tx = fx - cx, ty = fy - cy;
                    // Smoothstep 3t² − 2t³ flattens the blend near the corners: t = 0.25 becomes
                    // 0.15625.
                    tx = tx * tx * (3f - 2f * tx);
                    ty = ty * ty * (3f - 2f * ty);
                    float a = Mathf.Lerp(lattice[cy * (cells + 1) + cx], lattice[cy * (cells + 1) + cx + 1], tx);
                    float b = Mathf.Lerp(lattice[(cy + 1) * (cells + 1) + cx], lattice[(cy + 1) * (cells + 1) + cx + 1], tx);
                    result[y, x] = Mathf.Lerp(a, b, ty);
                }
            return result;
        }

        /// <summary>
        /// The season and the weather, painted onto the grass: scorched straw as the earth dries,
        /// lush over the wet after rain, white under snow, and the season's own wash over everything.
        /// </summary>
        private static void PaintGrass(SnowTerrain terrain, float snow, float wet, float dry)
        {
            // Recorded even when there are no details, so such terrains stop meeting the dryness
            // threshold.
            terrain.AppliedDry = dry;
            if (terrain.OriginalDetails == null || terrain.OriginalDetails.Length == 0) return;
            // Each repaint starts from a copy of the saved originals, so tints do not compound
            // from one repaint to the next.
            DetailPrototype[] details = CopyDetails(terrain.OriginalDetails);
            var straw = new Color(0.86f, 0.76f, 0.45f);
            var lush = new Color(0.36f, 0.72f, 0.32f);
            var white = new Color(0.92f, 0.95f, 1f);
            foreach (DetailPrototype detail in details)
            {
                detail.healthyColor = Grass(detail.healthyColor, straw, lush, white, snow, wet, dry);
                detail.dryColor = Grass(detail.dryColor, straw, lush, white, snow, wet, dry);
            }
            terrain.Data.detailPrototypes = details;
        }

        private static Color Grass(Color c, Color straw, Color lush, Color white,
            float snow, float wet, float dry)
        {
            // The blends apply in order: the season wash, then straw up to 60% at full dryness,
            // then lush up to 25% at full wetness, then white up to 85% at full snow. Example:
            // dryness 0.5 alone moves 30% toward straw.
            if (_season.a > 0f) c = Color.Lerp(c, new Color(_season.r, _season.g, _season.b, c.a), _season.a);
            c = Color.Lerp(c, straw, dry * 0.6f);
            c = Color.Lerp(c, lush, wet * 0.25f);
            return Color.Lerp(c, white, Mathf.SmoothStep(0f, 1f, snow) * 0.85f);
        }

        private static DetailPrototype[] CopyDetails(DetailPrototype[] source)
        {
            var copy = new DetailPrototype[source.Length];
            for (int i = 0; i < source.Length; i++) copy[i] = new DetailPrototype(source[i]);
            return copy;
        }

        /// <summary>
        /// Parallel lists: _frostBase[i] holds the colour read from _frosted[i]'s shared material
        /// when it was found.
        /// </summary>
        private readonly List<Renderer> _frosted = new List<Renderer>();
        private readonly List<Color> _frostBase = new List<Color>();
        /// <summary>
        /// −1 means frost has never been applied, so the first check in UpdateGround passes.
        /// </summary>
        private float _frostApplied = -1f;

        /// <summary>
        /// Name fragments of the scenery that takes frost; players and items are always left out.
        /// </summary>
        private static readonly string[] FrostNames =
        {
            "tree", "pine", "fir", "sapin", "arbre", "bush", "buisson", "roof", "toit",
            "rock", "stone", "rocher", "grass", "herbe", "plant", "fence", "barriere"
        };

        /// <summary>
        /// Components above 1 let the lerp brighten past the base colour.
        /// </summary>
        private static readonly Color FrostColor = new Color(1.45f, 1.55f, 1.7f, 1f);

        /// <summary>
        /// Alpha 0 means no season wash; Grass reads this field statically.
        /// </summary>
        private static Color _season = Color.clear;

        private void FindFrostTargets()
        {
            _frosted.Clear();
            _frostBase.Clear();
            // Collects up to 12 distinct names, used only for the log line.
            var seen = new List<string>();
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (renderer == null || renderer is ParticleSystemRenderer
                    || renderer.sharedMaterial == null) continue;
                if (renderer.GetComponentInParent<PlayerController>() != null
                    || renderer.GetComponentInParent<Item>() != null) continue;
                string name = renderer.name.ToLowerInvariant();
                bool frostable = false;
                // A substring match on the lowercased name, so a renderer named "BigRock_02"
                // matches "rock".
                foreach (string key in FrostNames) if (name.Contains(key)) frostable = true;
                if (!frostable) continue;
                Material material = renderer.sharedMaterial;
                _frosted.Add(renderer);
                // Frost lerps from this stored colour, not from the live material: _BaseColor is
                // used first, then _Color, otherwise white.
                _frostBase.Add(material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor")
                    : material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white);
                if (seen.Count < 12 && !seen.Contains(renderer.name)) seen.Add(renderer.name);
            }
            Log.Info("[Weather] Givre : " + _frosted.Count + " objet(s) (ex. "
                + string.Join(", ", seen) + ").");
        }

        private void Frost(float amount)
        {
            _frostApplied = amount;
            if (_block == null) _block = new MaterialPropertyBlock();
            // Blend peaks at 0.55 at full snow: a red of 0.5 becomes 0.5 + 0.55 × 0.95 ≈ 1.02.
            float blend = Mathf.SmoothStep(0f, 1f, amount) * 0.55f;
            for (int index = 0; index < _frosted.Count; index++)
            {
                Renderer renderer = _frosted[index];
                if (renderer == null) continue;
                // At zero the block is removed entirely, which returns the renderer to its
                // material's own colour.
                if (blend <= 0f) { renderer.SetPropertyBlock(null); continue; }
                Color target = Color.Lerp(_frostBase[index], FrostColor, blend);
                // Reading the current block first keeps any other properties it holds; both colour
                // names are set because the material may use either one.
                renderer.GetPropertyBlock(_block);
                _block.SetColor("_BaseColor", target);
                _block.SetColor("_Color", target);
                renderer.SetPropertyBlock(_block);
            }
        }

        private static void Restore(SnowTerrain terrain)
        {
            // Unity compares destroyed objects equal to null, so terrain data destroyed with its
            // scene is skipped.
            if (terrain.Data == null) return;
            // Layers are restored first, so the channel count matches the saved weights by the
            // time they are written.
            terrain.Data.terrainLayers = terrain.OriginalLayers;
            terrain.Data.SetAlphamaps(0, 0, terrain.OriginalMaps);
            if (terrain.OriginalDetails != null) terrain.Data.detailPrototypes = terrain.OriginalDetails;
        }

        /// <summary>A quiet rain-darkened earth; the glossiness comes from the terrain layer's smoothness.</summary>
        private static Texture2D WetTexture()
        {
            // The fixed seed gives the same texture on every run: dark earth at a lightness of
            // 0.13–0.18, with red at 1.2× and blue at 0.8× of it.
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            var rng = new System.Random(8);
            var pixels = new Color[128 * 128];
            for (int i = 0; i < pixels.Length; i++)
            {
                float light = 0.13f + (float)rng.NextDouble() * 0.05f;
                pixels[i] = new Color(light * 1.2f, light * 1.1f, light * 0.8f, 0.55f);
            }
            texture.SetPixels(pixels);
            // Apply(true) fills the mip chain requested in the constructor, for the tiled layer
            // seen at a distance.
            texture.Apply(true);
            return texture;
        }

        /// <summary>A cool off-white with mild mottling, tiling on the ground.</summary>
        private static Texture2D SnowTexture()
        {
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            var rng = new System.Random(3);
            var pixels = new Color[128 * 128];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Each pixel's mottle is 0.90–0.98, with green and blue slightly raised for a cool
                // tint.
                float mottle = 0.9f + (float)rng.NextDouble() * 0.08f;
                pixels[i] = new Color(mottle, mottle + 0.01f, Mathf.Min(1f, mottle + 0.04f), 0.08f);
            }
            texture.SetPixels(pixels);
            texture.Apply(true);
            return texture;
        }

        /// <summary>Ground level under the fog bank; NaN until it is found.</summary>
        private float _bankGroundY = float.NaN;

        /// <summary>
        /// One entry for each terrain that received the extra layers in the current scene.
        /// </summary>
        private readonly List<SnowTerrain> _snowTerrains = new List<SnowTerrain>();
        /// <summary>What the ground was before this mod painted it, restored on a scene change or when cleared.</summary>
        private sealed class SnowTerrain
        {
            public TerrainData Data;
            public TerrainLayer[] OriginalLayers;
            public float[,,] OriginalMaps;
            /// <summary>
            /// Per alphamap texel, indexed [y, x] like the alphamaps: slope weight, then snow and
            /// wet patch noise in 0..1.
            /// </summary>
            public float[,] Flatness;
            public float[,] Patches;
            public float[,] WetPatches;
            public DetailPrototype[] OriginalDetails;
            /// <summary>
            /// −1 means not yet painted, so the first threshold checks in UpdateGround pass.
            /// </summary>
            public float Applied = -1f;
            public float AppliedWet = -1f;
            public float AppliedDry = -1f;
        }
    }
}
