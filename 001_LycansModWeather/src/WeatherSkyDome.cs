using LycansMods.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace LycansMod.Weather;

// The weather's own sky: a dome around the camera, drawn in the transparent queues with the sprite shader.
//   * dome colours from the given atmosphere colours: horizon to zenith, darker below the horizon,
//     warm glow towards the sun (stronger at sunset)
//   * stars at night, fewer when there are clouds
//   * the sun and its halo, the halo growing at sunset
//   * the moon opposite the sun, its phase cut into the texture, with a glow that follows the lit fraction
internal sealed class WeatherSkyDome
{
    /// <summary>
    /// The bodies sit 8 units inside this radius so they draw in front of the dome surface.
    /// </summary>
    private const float Radius = 230f;
    /// <summary>
    /// 17 rings by 33 sectors gives 561 vertices; the extra column closes the seam at azimuth 0 and
    /// 2π.
    /// </summary>
    private const int Rings = 16, Sectors = 32;

    private GameObject _root;
    private Mesh _dome;
    /// <summary>
    /// Kept so the colours can be recomputed each frame without reading the mesh back.
    /// </summary>
    private Vector3[] _directions;          // unit directions, matching the vertices of the dome
    private Color[] _colors;
    private Material _starsMaterial, _domeMaterial;
    private GameObject _domeObject;
    private Texture2D _moonFull;          // the full moon picture; the phases are cut from it
    /// <summary>
    /// One cached texture per phase 0 to 7; phase 4 is never filled because it uses the full
    /// picture.
    /// </summary>
    private readonly Texture2D[] _phases = new Texture2D[8];
    private Transform _sun, _halo, _moon, _moonGlow;
    private Material _sunMaterial, _haloMaterial, _moonMaterial, _moonGlowMaterial;

    // The more `clouds`, the fewer stars.
    public void Update(Camera camera, AtmosphereColors atmo, Vector3 toSun,
        float night, float sunVisible, float clouds, float strength, Color moonColor, float moonSize, int phase)
    {
        // Checked before anything else, so a missing camera neither hides nor builds the sky.
        if (camera == null) return;

        // Nothing to show: no weather and no night
        if (strength < 0.01f && night < 0.01f) { Hide(); return; }
        if (_root == null) Build();
        // Update is the only place that reactivates the root after Hide.
        if (!_root.activeSelf) _root.SetActive(true);      // the dome is live from this point on
        // The dome itself is off when the weather is weak, while stars and moon can still show at
        // night.
        if (_domeObject.activeSelf != strength >= 0.01f) _domeObject.SetActive(strength >= 0.01f);
        // Stars and moon do not fade with the weather strength
        float starsAndMoonAlpha = Mathf.Max(strength, 1f);

        // Following the camera keeps the dome centred, so its directions stay valid as view
        // directions.
        _root.transform.position = camera.transform.position;

        // Sunset: the sun close to the horizon
        float sunHeight = toSun.y;
        // Peaks with the sun 0.05 above the horizon and falls to zero 0.35 away: at y = 0.225 it
        // is 0.5, times sunVisible.
        float sunset = Mathf.Clamp01(1f - Mathf.Abs(sunHeight - 0.05f) / 0.35f) * sunVisible;

        // Below the horizon the colour darkens towards the ground
        Color groundColor = atmo.Horizon * 0.82f;
        for (int i = 0; i < _directions.Length; i++)
        {
            Vector3 d = _directions[i];
            // The power 0.45 brings zenith colour in quickly; at d.y = 0.2 the blend is already
            // about 0.48.
            Color c = d.y >= 0 ? Color.Lerp(atmo.Horizon, atmo.Zenith, Mathf.Pow(d.y, 0.45f))
                               : Color.Lerp(atmo.Horizon, groundColor, Mathf.Clamp01(-d.y * 4f));
            float warmth = Mathf.Max(0f, Vector3.Dot(d, toSun));     // warm glow around the sun
            // The wide power-6 term is the broad glow that grows at sunset; the power-40 term is a
            // tight bright spot near the sun.
            c += atmo.Sun * (Mathf.Pow(warmth, 6f) * (0.15f + 0.45f * sunset) + Mathf.Pow(warmth, 40f) * 0.35f) * sunVisible * (1f - night);
            // Alpha stays opaque per vertex; fading is done by the material alpha.
            c.a = 1f;
            _colors[i] = c;
        }
        _dome.colors = _colors;
        _domeMaterial.color = new Color(1f, 1f, 1f, strength);          // fade of the dome

        // Stars at night
        _starsMaterial.color = new Color(1f, 1f, 1f, night * Mathf.Clamp01(1f - clouds * 1.2f) * starsAndMoonAlpha);

        // Bodies
        bool sunUp = sunHeight > -0.08f && night < 0.95f;
        // The sun stays placed slightly below the horizon so it can set through it instead of
        // popping off.
        Place(_sun, toSun, 9f, sunUp);
        Place(_halo, toSun, 70f + sunset * 90f, sunUp);
        _sunMaterial.color = new Color(1f, 0.97f, 0.9f,
            sunVisible * Mathf.Clamp01((sunHeight + 0.08f) * 10f) * strength);
        Color halo = atmo.Sun; halo.a = sunVisible * (0.25f + 0.55f * sunset) * Mathf.Clamp01((sunHeight + 0.1f) * 8f) * strength;
        _haloMaterial.color = halo;

        // The moon is always opposite the sun.
        Vector3 toMoon = -toSun;
        // Moon sizes up to 0.1 hide it entirely.
        bool moonUp = toMoon.y > -0.05f && night > 0.05f && moonSize > 0.1f;
        Place(_moon, toMoon, moonSize, moonUp);
        Place(_moonGlow, toMoon, moonSize * 6.5f, moonUp);
        moonColor.a = night * sunVisible * starsAndMoonAlpha;
        _moonMaterial.color = moonColor;
        Texture phaseTexture = PhaseTexture(phase);
        // The texture is only assigned when it changes, to avoid touching the material every
        // frame.
        if (_moonMaterial.mainTexture != phaseTexture) _moonMaterial.mainTexture = phaseTexture;
        float lit = MoonHooks.Illumination(phase);
        Color glowColor = Color.Lerp(new Color(atmo.Horizon.r + 0.3f, atmo.Horizon.g + 0.35f, atmo.Horizon.b + 0.35f),
            moonColor, 0.6f);
        // A new moon still keeps a tenth of the glow.
        glowColor.a = night * sunVisible * 0.35f * starsAndMoonAlpha * Mathf.Lerp(0.1f, 1f, lit);
        _moonGlowMaterial.color = glowColor;
    }

    public void Hide()
    {
        if (_root != null) _root.SetActive(false);
    }

    private void Place(Transform t, Vector3 direction, float size, bool visible)
    {
        if (t.gameObject.activeSelf != visible) t.gameObject.SetActive(visible);
        if (!visible) return;
        // Placed on the dome's inner shell, centred on the camera.
        t.position = _root.transform.position + direction.normalized * (Radius - 8f);
        t.rotation = Quaternion.LookRotation(direction.normalized);
        t.localScale = Vector3.one * size;
    }

    // ---- Construction --------------------------------------------------------------

    private void Build()
    {
        _root = new GameObject("WeatherSky");
        // Survives scene loads, so the sky is built only once.
        Object.DontDestroyOnLoad(_root);

        // Dome from a little below the horizon up to the zenith, two triangles per cell of the grid.
        int count = (Rings + 1) * (Sectors + 1);
        var vertices = new Vector3[count];
        _directions = new Vector3[count];
        _colors = new Color[count];
        var uvs = new Vector2[count];
        var triangles = new int[Rings * Sectors * 6];
        int v = 0, t = 0;
        for (int ring = 0; ring <= Rings; ring++)
        {
            // Elevation runs from -0.35 × 90° (about -31.5°) up to the zenith.
            float elevation = Mathf.Lerp(-0.35f, 1f, ring / (float)Rings) * Mathf.PI / 2f;
            for (int sector = 0; sector <= Sectors; sector++)
            {
                float azimuth = sector / (float)Sectors * Mathf.PI * 2f;
                var d = new Vector3(Mathf.Cos(elevation) * Mathf.Cos(azimuth), Mathf.Sin(elevation),
                    Mathf.Cos(elevation) * Mathf.Sin(azimuth));
                _directions[v] = d;
                vertices[v] = d * Radius;
                // UVs repeat the star texture 6 times around and 3 times from bottom to top.
                uvs[v] = new Vector2(sector / (float)Sectors * 6f, ring / (float)Rings * 3f);
                v++;
            }
        }
        for (int ring = 0; ring < Rings; ring++)
            for (int sector = 0; sector < Sectors; sector++)
            {
                int i = ring * (Sectors + 1) + sector;
                // Winding order decides which side faces the camera inside the dome; swapping it
                // would cull the sky.
                triangles[t++] = i; triangles[t++] = i + Sectors + 1; triangles[t++] = i + 1;
                triangles[t++] = i + 1; triangles[t++] = i + Sectors + 1; triangles[t++] = i + Sectors + 2;
            }
        _dome = new Mesh { name = "WeatherSkyDome", vertices = vertices, uv = uvs, triangles = triangles, colors = _colors };
        // Fixed bounds around the origin keep the dome from being culled.
        _dome.bounds = new Bounds(Vector3.zero, Vector3.one * Radius * 2f);
        // Queues 2501 to 2504 set draw order: dome, stars, halos, then sun and moon.
        _domeMaterial = Material(Texture2D.whiteTexture, 2501);
        _domeObject = AddRenderer("Dome", _dome, _domeMaterial);

        _starsMaterial = Material(StarTexture(), 2502);
        // Scaled to 0.99 so the stars lie just inside the dome and draw over it.
        AddRenderer("Stars", _dome, _starsMaterial).transform.localScale = Vector3.one * 0.99f;

        _haloMaterial = Material(Glow(64, 1.6f), 2503);
        _sunMaterial = Material(Glow(64, 12f), 2504);
        _moonGlowMaterial = Material(Glow(64, 2.2f), 2503);
        // The moon: the embedded picture, else a drawn disc; the phases are cut from it
        Sprite full = ModAssets.Icon(typeof(WeatherSkyDome).Assembly, "weather_moon.png");
        _moonFull = full != null ? full.texture : Disc(64);
        // Clamp keeps edge pixels from bleeding across the quad when the picture is sampled.
        _moonFull.wrapMode = TextureWrapMode.Clamp;
        _moonMaterial = Material(_moonFull, 2504);

        _halo = Quad("SunHalo", _haloMaterial);
        _sun = Quad("Sun", _sunMaterial);
        _moonGlow = Quad("MoonGlow", _moonGlowMaterial);
        _moon = Quad("Moon", _moonMaterial);
    }

    // One mesh, several renderers : the dome and the stars, at different queues
    private GameObject AddRenderer(string name, Mesh mesh, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return go;
    }

    private Transform Quad(string name, Material material)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The quad's collider is removed so sky bodies never block physics or raycasts.
        Object.Destroy(go.GetComponent<Collider>());
        go.name = name;
        go.transform.SetParent(_root.transform, false);
        var renderer = go.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return go.transform;
    }

    private static Material Material(Texture texture, int queue)
    {
        // Sprites/Default uses material colour and vertex colour, which is how both tint and fade
        // work here.
        return new Material(Shader.Find("Sprites/Default")) { mainTexture = texture, renderQueue = queue };
    }

    // Moon texture for a phase: the full picture, darkened beyond a soft terminator, cached per phase.
    private Texture PhaseTexture(int phase)
    {
        // Negative phases and phase 4 use the full picture; a missing picture is returned as is.
        if (phase < 0 || phase == 4 || _moonFull == null) return _moonFull;       // full moon or no phase = picture as is
        phase %= 8;
        if (_phases[phase] != null) return _phases[phase];
        int width = _moonFull.width, height = _moonFull.height;
        Color[] source;
        // GetPixels throws on a texture that is not readable; the full picture is shown instead.
        try { source = _moonFull.GetPixels(); } catch { return _moonFull; }
        // Direction of the lit side for this phase
        float direction = 6.2831855f * phase / 8f;
        // Phase 2 gives axis (1, 0, 0), lighting the side where u is positive; phase 0 gives (0,
        // 0, -1), a lit side facing away.
        Vector3 axis = new Vector3(Mathf.Sin(direction), 0f, -Mathf.Cos(direction));
        var pixels = new Color[source.Length];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float u = (x + .5f) / width * 2f - 1f, v = (y + .5f) / height * 2f - 1f;
                // Height of the sphere at this pixel; zero outside the disc.
                float z = Mathf.Sqrt(Mathf.Max(0f, 1f - u * u - v * v));
                // Which side of the terminator this point of the sphere faces
                float terminator = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-.06f, .06f, u * axis.x + z * axis.z));
                Color c = source[y * width + x];
                // The dark side keeps 3.5% of its brightness.
                float m = Mathf.Lerp(0.035f, 1f, terminator);
                pixels[y * width + x] = new Color(c.r * m, c.g * m, c.b * m,
                    c.a * Mathf.Lerp(0.55f, 1f, terminator));             // the dark side stays partly visible
            }
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        texture.SetPixels(pixels);
        texture.Apply(true);
        _phases[phase] = texture;
        return texture;
    }

    // Round glow, white with alpha falling off with the given power; the material gives the colour
    private static Texture2D Glow(int size, float power)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(size / 2f, size / 2f))
                    / (size / 2f);
                // With power 12 the alpha falls almost at once, giving a small sharp sun; 1.6
                // gives a wide halo.
                pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - distance), power));
            }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    // Stand-in moon: a disc with a soft edge and a few darker craters, tinted by the material.
    private static Texture2D Disc(int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[size * size];
        // Fixed seed, so the craters are the same each run.
        var random = new System.Random(5);
        var craters = new Vector3[5];
        for (int i = 0; i < craters.Length; i++)
            craters[i] = new Vector3((float)random.NextDouble() * .8f - .4f,
                (float)random.NextDouble() * .8f - .4f, .08f + (float)random.NextDouble() * .12f);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var p = new Vector2((x + .5f) / size * 2f - 1f, (y + .5f) / size * 2f - 1f);
                // The edge fades over the last 1/14 of the radius.
                float alpha = Mathf.Clamp01((1f - p.magnitude) * 14f);
                float shade = 1f;
                foreach (var crater in craters)
                    if (Vector2.Distance(p, new Vector2(crater.x, crater.y)) < crater.z) shade = .85f;
                pixels[y * size + x] = new Color(shade, shade, shade, alpha);            // grey, tinted by the material
            }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    // Random stars on a tiling texture : some get a dimmer cross around them; the dome's UVs repeat it
    private static Texture2D StarTexture()
    {
        var texture = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
        var pixels = new Color32[256 * 256];
        // Fixed seed, so the star field is the same each run.
        var random = new System.Random(42);
        for (int i = 0; i < 260; i++)
        {
            int x = random.Next(256), y = random.Next(256);
            byte brightness = (byte)(110 + random.Next(145));
            pixels[y * 256 + x] = new Color32(255, 255, 255, brightness);
            if (random.NextDouble() < .15)
                foreach (var offset in new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) })
                    pixels[((y + offset.y + 256) % 256) * 256 + (x + offset.x + 256) % 256]
                        = new Color32(255, 255, 255, (byte)(brightness / 2));
        }
        texture.SetPixels32(pixels);
        // Mipmaps reduce shimmer when the tiled stars are seen at a distance.
        texture.Apply(true);
        return texture;
    }
}
