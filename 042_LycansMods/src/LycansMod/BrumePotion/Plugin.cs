/*
 * Registers the mist potion's settings, translations and effect type at startup, then each frame
 * draws a smoke trail above each living player the effect is active on. Awake binds four config
 * entries, exposes them in the in-game settings window and hands the effect type to CustomEffects
 * with enabled and duration callbacks. Update rebuilds the set of affected players each frame and
 * creates or moves one world-space particle system per player. It stops trails whose player left
 * that set and schedules their destruction. All trails share one soft-dot material built on first
 * use.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;
using Fusion;

namespace LycansMod.BrumePotion;

// Potion de Brume. Pendant l'effet, un petit filet
// de fumée sort de la tête du buveur et traîne derrière lui quand il bouge.

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
	public const string Guid = "lycans.potion.brume";
	public const string Name = "Lycans Potion Brume";
	public const string Version = "1.0.0";
	public const string Status = "stable";

	private static ConfigEntry<bool> _enabled;
	private static ConfigEntry<int> _duration;
	private static ConfigEntry<int> _density;
	private static ConfigEntry<int> _smokeLife;

	private void Awake()
	{
		LycansMods.Shared.Log.Use(Logger);
		// When Guard returns false, Awake stops before any config entry, translation or effect is
		// registered.
		if (!LycansMods.Shared.DevMode.Guard(this, Name, Status)) return;
		// Defaults to false, so the effect stays off until turned on in the config or the settings
		// window.
		_enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (nouvelle potion).");
		_duration = Config.Bind("Général", "DureeSecondes", 20, "");
		_density = Config.Bind("Général", "DensitePourcent", 100, "Épaisseur du filet de fumée.");
		_smokeLife = Config.Bind("Général", "DureeFumeeSecondes", 12, "Temps avant que la fumée laissée derrière le buveur s'efface.");

		// The key matches BrumeEffect's TranslateKey, so the effect label resolves through the
		// game's text table.
		LycansMods.Shared.Translations.Add("DUCK_EFFECT_BRUME", "Brume", "Mist",
			de: "Nebelschwaden", es: "Bruma", tr: "Pus", it: "Bruma");

		// Déclaré aux autres mods (annuaire + liste des mods visible dans le jeu).
		LycansMods.Shared.ModRegistry.Register(Guid, "potion:brume");

		// Réglages accessibles depuis le jeu (fenêtre "Lycan Mods", hôte).
		LycansMods.Shared.ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
			.Chapter("potions", "Un filet de fumée suit le buveur.")
			.Wiki("<b>Potion</b> · neutre\nPendant l'effet, un <b>petit filet de fumée</b> part de la tête du buveur et <b>traîne derrière lui</b> quand il se déplace : facile de suivre sa trace !\n• Densité et durée de la fumée réglables.")
			.AddInt("Durée (s)", () => _duration.Value, v => _duration.Value = v, 1, 120)
			.AddInt("Densité (%)", () => _density.Value, v => _density.Value = v, 10, 300, "Épaisseur du filet de fumée.")
			.AddInt("Durée de la fumée (s)", () => _smokeLife.Value, v => _smokeLife.Value = v, 2, 30, "Temps avant que la fumée laissée derrière le buveur s'efface.");
		LycansMods.Shared.ModConfigPanel.EnsureInstalled();

		// Enabled and duration are passed as lambdas, so later setting changes are read whenever
		// the library calls them.
		LycansMods.Shared.CustomEffects.Define(
			"BrumeEffect", typeof(BrumeEffect),
			() => _enabled.Value,
			() => _duration.Value,
			null);

		Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
	}

	/// <summary>
	/// True when any live BrumeEffect instance targets this player with a running, unexpired timer.
	/// </summary>
	private static bool Active(PlayerController player) =>
		LycansMods.Shared.CustomEffect.IsActiveFor<BrumeEffect>(player);

	// Un seul filet de fumée par joueur, qui suit sa tête.
	private readonly Dictionary<PlayerRef, ParticleSystem> _trails = new Dictionary<PlayerRef, ParticleSystem>();
	/// <summary>
	/// Offsets before scaling by the player's vertical scale: up from the feet, then back along the
	/// facing direction.
	/// </summary>
	private const float HeadHeight = 1.6f, BehindHead = 0.25f;

	private void Update()
	{
		// Rebuilt every frame; any trail whose key is not added here is retired in the loop below.
		var active = new HashSet<PlayerRef>();
		// Until PlayerLookup reports ready, no player is visited, so the set stays empty and every
		// existing trail is stopped.
		if (LycansMods.Shared.PlayerLookup.Ready)
			PlayerRegistry.ForEach((p) =>
			{
				if (p == null || p.IsDead || !Active(p)) return;
				active.Add(p.Ref);
				// Unity's null check also catches a trail whose GameObject was destroyed, so a
				// fresh one replaces it.
				if (!_trails.TryGetValue(p.Ref, out var trail) || trail == null)
					_trails[p.Ref] = trail = CreateTrail();
				// Léger décalage vers l'arrière de la tête pour le filet.
				float s = p.transform.lossyScale.y;
				// Example: at scale 1 the emitter sits 1.6 up and 0.25 back; at scale 2 it sits
				// 3.2 up and 0.5 back.
				trail.transform.position = p.transform.position + Vector3.up * HeadHeight * s
					- p.transform.forward * BehindHead * s;
				// Reapplied every frame so a settings change affects new particles without
				// recreating the system.
				var main = trail.main; main.startLifetime = Lifetime();
				var em = trail.emission;
				// Density is a percentage clamped to 10–300 and turned into a factor. At 100% that
				// gives 1.5 particles per second standing and 10 per unit moved; at 300% it gives
				// 4.5 and 30.
				float density = Mathf.Clamp(_density.Value, 10, 300) / 100f;
				em.rateOverTime = 1.5f * density;          // mince
				em.rateOverDistance = 10f * density;       // plus épais en marchant
				em.enabled = true;
			});

		// Fin d'effet : on laisse se dissiper la fumée déjà lâchée, sans en laisser plus.
		foreach (var key in _trails.Keys.Where((k) => !active.Contains(k)).ToList())
		{
			var trail = _trails[key];
			// The keys were copied with ToList, so removing entries inside this loop does not
			// disturb the enumeration.
			_trails.Remove(key);
			if (trail == null) continue;
			// StopEmitting lets particles already released fade out. Destruction waits their
			// lifetime plus half a second so no puff vanishes early.
			trail.Stop(true, ParticleSystemStopBehavior.StopEmitting);
			Destroy(trail.gameObject, Lifetime() + 0.5f);
		}
	}

	/// <summary>
	/// Smoke lifetime in seconds, clamped to 2–30, the same range the settings window offers.
	/// </summary>
	private static float Lifetime() => Mathf.Clamp(_smokeLife.Value, 2, 30);

	private ParticleSystem CreateTrail()
	{
		// Kept across scene loads so a scene change does not destroy trails still tracked in
		// _trails.
		var go = new GameObject("BrumeTrail"); Object.DontDestroyOnLoad(go);
		var ps = go.AddComponent<ParticleSystem>();
		var main = ps.main;
		// World space leaves each particle where it was released, which is what makes the smoke
		// trail behind a moving player.
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		main.startLifetime = Lifetime();
		main.startSpeed = 0.05f;
		main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
		main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
		main.startColor = new Color(0.8f, 0.8f, 0.8f, 1f);
		// A slight negative gravity makes the smoke drift slowly upward.
		main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.004f);
		main.maxParticles = 3000;
		var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.05f;
		var size = ps.sizeOverLifetime; size.enabled = true;
		// Particles grow to 1.4 times their start size by 30% of their life and reach 2.2 times at
		// the end.
		size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
			new Keyframe(0, 0.6f), new Keyframe(0.3f, 1.4f), new Keyframe(1, 2.2f)));
		var col = ps.colorOverLifetime; col.enabled = true;
		var grad = new Gradient();
		// Alpha rises to 0.45 within the first 5% of life, eases to 0.3 by 60%, then fades to
		// zero, so each puff appears and disappears softly.
		grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
			new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.45f, 0.05f), new GradientAlphaKey(0.3f, 0.6f), new GradientAlphaKey(0f, 1f) });
		col.color = grad;
		var noise = ps.noise; noise.enabled = true; noise.strength = 0.12f; noise.frequency = 0.6f;
		// Adding a ParticleSystem also adds its renderer, so GetComponent finds it here.
		var rend = go.GetComponent<ParticleSystemRenderer>();
		rend.material = Material();
		rend.renderMode = ParticleSystemRenderMode.Billboard;
		ps.Play();
		return ps;
	}

	private Material _material;
	/// <summary>
	/// Built once per plugin instance and shared by every trail.
	/// </summary>
	private Material Material()
	{
		if (_material != null) return _material;
		var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
		var pixels = new Color32[64 * 64];
		for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
		{
			// d is the pixel centre's distance from the texture centre in units of the 32-pixel
			// radius. Alpha is 255 × (1 − d)², so d = 0.5 gives 63, and alpha is zero at or past
			// the edge.
			float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32f, 32f)) / 32f;
			pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d)));
		}
		tex.SetPixels32(pixels); tex.Apply();
		// Falls back to the URP unlit particle shader when Sprites/Default is not found.
		var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Particles/Unlit");
		_material = new Material(shader) { mainTexture = tex };
		return _material;
	}
}
