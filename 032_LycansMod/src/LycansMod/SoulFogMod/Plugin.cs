/*
 * Shows, on some nights, a ghost of each player who died this round, standing where they fell and
 * turned toward their killer. On the state-authority peer, a hook around Rpc_Kill records each
 * death's position and killer direction in the networked SoulState. A round-start step clears that
 * state, and a night-change step rolls the chance and schedules a rise time, which Plugin.Update
 * turns into a replicated end time. On every peer, Souls polls Plugin.Active each frame, builds
 * ghosts for recorded deaths, fades them and destroys them once the fog is over.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;

namespace LycansMod.SoulFogMod
{
    // ==========================================================
    //  PLUGIN
    // ==========================================================

    /// Le Brouillard des âmes. Certaines nuits, les morts se montrent pendant un instant,
    /// là où ils sont tombés. Ceux qu'un tueur a abattus pointent le bras vers d'où il
    /// venait : indice, pas verdict. Le host tire et pilote l'état réseau partagé
    /// (morts, fin) ; chaque client matérialise les fantômes en local.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.soul-fog";
        public const string Name = "Lycans Soul Fog";
        public const string Version = "1.0.0";
        public const string Status = "test";

        private const int NightPriority = 28;
        private const int RoundPriority = 330;
        /// <summary>
        /// Sentinel yaw for a death with no known killer direction. Build treats any yaw above -900
        /// as real, and a real yaw from eulerAngles.y lies between 0 and 360.
        /// </summary>
        private const float NoKiller = -999f;

        /// <summary>
        /// Samples the victim and killer before the original call, lets the kill run, then records
        /// the death only if it actually happened and this peer holds state authority.
        /// </summary>
        private static void OnRpcKill(On.PlayerController.orig_Rpc_Kill orig,
            PlayerController self,PlayerRef killer)
            {
                // A victim that is already dead is skipped, so a repeated kill call cannot
                // overwrite the first recorded spot.
                bool wasAlive = self != null && self.Object != null && self.Object.IsValid && !self.IsDead;
                Vector3 at = wasAlive ? self.transform.position : Vector3.zero;
                PlayerController slayer = killer != PlayerRef.None ? PlayerRegistry.GetPlayer(killer) : null;
                Vector3 killerAt = slayer != null && slayer != self ? slayer.transform.position : Vector3.zero;
                // Positions are read before this call, so the recorded spot is the one at the
                // moment of the kill.
                orig(self, killer);
                SoulState s = State;
                // Only the peer with state authority over SoulState writes; other peers just run
                // the original kill.
                if (!wasAlive || self == null || !self.IsDead || s == null || s.Object == null || !s.Object.HasStateAuthority)
                {
                    return;
                }
                float yaw = NoKiller;
                if (slayer != null && slayer != self)
                {
                    // Direction from victim to killer, flattened onto the ground plane. For
                    // example, a victim at (0,0,0) and a killer at (3,1,3) give (3,0,3) and a yaw
                    // of 45 degrees.
                    Vector3 to = killerAt - at;
                    to.y = 0f;
                    // A killer within 0.1 m horizontally (squared length 0.01) gives no usable
                    // direction, and the death keeps the sentinel.
                    if (to.sqrMagnitude > 0.01f)
                    {
                        yaw = Quaternion.LookRotation(to.normalized).eulerAngles.y;
                    }
                }
                // The player's Index is the slot; SoulState.Set ignores indices outside 0 to 11.
                s.Set(self.Index, at, yaw);
            }

        private static SoulState State
        {
            // Null when there is no carrier or the carrier has no SoulState.
            get { return ModNetworkHub.Carrier?.GetComponent<SoulState>(); }
        }

        /// <summary>
        /// Until is written and compared through this clock, so peers with a runner measure the fog
        /// against simulation time, not their own Time.time.
        /// </summary>
        private static float Now(SoulState s)
        {
            return s != null && s.Runner != null ? s.Runner.SimulationTime : Time.time;
        }

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _onlyHalloween;
        private static ConfigEntry<int> _chance;
        private static ConfigEntry<int> _seconds;

        /// <summary>
        /// Local Time.time at which the host tries to raise the fog; -1 means nothing is scheduled.
        /// </summary>
        private static float _scheduled = -1f;

        private void Awake()
        {
            global::LycansMods.Shared.Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", false,
                "Le Brouillard des âmes peut se lever certaines nuits (réglages de l'hôte).");
            _onlyHalloween = Config.Bind("Général", "SeulementHalloween", true,
                "Seulement pendant la saison Halloween (mod Lycans Halloween).");
            _chance = Config.Bind("Général", "ChanceParNuit", 40,
                "Chance (%) qu'il se lève une nuit donnée (s'il y a des morts).");
            _seconds = Config.Bind("Général", "DureeSecondes", 25,
                "Durée pendant laquelle les âmes se montrent.");
            ModRegistry.Register(Guid, "world:soul-fog");
            // The panel limits chance to 0–100 and duration to 5–120 s. Update clamps the duration
            // again because the bound config value itself is not limited.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value,
                    v => _enabled.Value = v)
                .Chapter("world",
                    "Certaines nuits, les morts se montrent là où ils sont tombés… et désignent d'où venait leur tueur.")
                .Wiki("<b>Monde</b> · pack <b>Halloween</b>" +
                    "\nCertaines nuits d'Halloween, le <b>Brouillard des âmes</b> se lève pendant 25 s : chaque <b>mort</b> de la partie réapparaît en <b>silhouette</b>, là où il est tombé, son nom au-dessus de la tête." +
                    "\n• Chaque âme <b>pointe du bras la direction d'où venait son tueur</b>." +
                    "\n• Un indice, pas une accusation : à vous d'enquêter.")
                .AddInt("Chance par nuit (%)", () => _chance.Value,
                    v => _chance.Value = v, 0, 100)
                .AddInt("Durée (s)", () => _seconds.Value,
                    v => _seconds.Value = v, 5, 120)
                .AddBool("Seulement pendant Halloween", () => _onlyHalloween.Value,
                    v => _onlyHalloween.Value = v);
            ModConfigPanel.EnsureInstalled();
            ModNetworkHub.Register<SoulState>();
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            Souls.Install(gameObject);
            On.PlayerController.Rpc_Kill += OnRpcKill;
            // Until 0 ends any fog, since Active needs Now below Until. Clearing each flag hides
            // old deaths from Has, though their positions stay stored.
            GameStateRules.OnRoundStartServer(RoundPriority, Name, () =>
            {
                SoulState s = State;
                if (s == null)
                {
                    return;
                }
                s.Until = 0f;
                for (int i = 0; i < SoulState.MaxPlayers; i++)
                {
                    s.Clear(i);
                }
                _scheduled = -1f;
            });
            // Every night change resets the schedule first, so a switch to day cancels a fog that
            // has not yet risen.
            LightingRules.OnNightChanged(NightPriority, Name, ctx =>
            {
                if (!ctx.IsServer)
                {
                    return;
                }
                _scheduled = -1f;
                // Random.value scaled to 0–100 must fall under the chance. At 40, about four
                // nights in ten pass; at 0, none do.
                if (!ctx.IsNightTime || !Allowed() || UnityEngine.Random.value * 100f >= _chance.Value)
                {
                    return;
                }
                // The rise comes 15 to 60 seconds of local time after nightfall.
                _scheduled = Time.time + UnityEngine.Random.Range(15f, 60f);
            });
            // Enables the mod and schedules an immediate rise. Update still requires the Play
            // state and at least one recorded death.
            AdminCommands.Register("Brouillard des âmes", "Le lever maintenant",
                () =>
                {
                    _enabled.Value = true;
                    _scheduled = Time.time;
                });
            Logger.LogInfo(string.Format("{0} {1} chargé (actif={2}).", Name, Version, _enabled.Value));
        }

        private static bool Allowed()
        {
            return _enabled.Value && (!_onlyHalloween.Value || SeasonHooks.Current == SeasonHooks.Halloween);
        }

        /// <summary>
        /// Once the scheduled time passes, sets Until on the host so the fog replicates to all
        /// peers.
        /// </summary>
        private void Update()
        {
            SoulState s = State;
            if (s == null || s.Object == null || !s.Object.IsValid || !s.Object.HasStateAuthority
                || _scheduled < 0f || Time.time < _scheduled)
            {
                return;
            }
            // Cleared before the remaining checks, so a failed attempt is not retried every frame.
            _scheduled = -1f;
            if (GameManager.LocalGameState != GameState.EGameState.Play)
            {
                return; // timing du host : se relance la nuit suivante
            }
            bool any = false;
            for (int i = 0; i < SoulState.MaxPlayers; i++)
            {
                any |= s.Has(i);
            }
            if (!any)
            {
                Log.Info("[SoulFog] Aucun mort : le brouillard ne se lève pas.");
                return;
            }
            // With 25 s at simulation time 300, Until becomes 325; a stored 200 is clamped to 120.
            s.Until = Now(s) + Mathf.Clamp(_seconds.Value, 5, 120);
            Log.Info("[SoulFog] Le Brouillard des âmes se lève.");
        }

        /// <summary>
        /// True while the replicated Until is ahead of this peer's clock and the game is in Play. s
        /// is set even when this returns false.
        /// </summary>
        internal static bool Active(out SoulState s)
        {
            s = State;
            return s != null && s.Object != null && s.Object.IsValid && Now(s) < s.Until
                && GameManager.LocalGameState == GameState.EGameState.Play;
        }

        internal static float Left(SoulState s)
        {
            return s.Until - Now(s);
        }
    }

    // ==========================================================
    //  SOULS
    // ==========================================================

    /// Les fantômes. Géométrie primitive posée à la volée, un matériau fantôme
    /// partagé, le nom du mort au-dessus (face caméra).
    internal sealed class Souls : MonoBehaviour
    {
        /// <summary>
        /// Active state from the previous frame, so the sound and toast fire once, when the fog
        /// rises.
        /// </summary>
        private bool _wasActive;

        public static void Install(GameObject host)
        {
            host.AddComponent<Souls>();
        }

        private void Update()
        {
            bool on = Plugin.Active(out SoulState s);
            if (on && !_wasActive)
            {
                AudioManager.Play("SOUL_FOG", AudioManager.MixerTarget.MAP, 0.9f, 1f);
                ModToast.Show(Translations.Text(
                    "<b><color=#cfe8ff>Le Brouillard des âmes</color></b> se lève : les morts se montrent là où ils sont tombés…",
                    "<b><color=#cfe8ff>The Soul Fog</color></b> rises: the dead appear where they fell…"), 7f);
            }
            _wasActive = on;
            // Full opacity until the last 2 s; with 1 s left the target is 0.5.
            float target = on ? Mathf.Clamp01(Plugin.Left(s) / 2f) : 0f; // fondu de fin sur 2 s
            if (on)
            {
                for (int i = 0; i < SoulState.MaxPlayers; i++)
                {
                    // Each slot's ghost is built once. A death recorded during the fog appears the
                    // next frame, and existing ghosts are never moved.
                    if (s.Has(i) && !_souls.ContainsKey(i))
                    {
                        _souls[i] = Build(i, s.Where(i), s.KillerYaw(i));
                    }
                }
            }
            // Removals are applied after the loop because the dictionary cannot change while it is
            // enumerated.
            List<int> gone = new List<int>();
            foreach (Soul soul in _souls.Values)
            {
                // Fades at 0.8 per second, so going from 0 to 1 takes 1.25 s. Ghosts are destroyed
                // only after the fog ends and they reach 0.
                soul.Alpha = Mathf.MoveTowards(soul.Alpha, target, Time.deltaTime * 0.8f);
                if (!on && soul.Alpha <= 0f)
                {
                    Destroy(soul.Go);
                    gone.Add(soul.Player);
                    continue;
                }
                // Flicker stays roughly between 0.8 and 1.0; the player index offsets the noise so
                // ghosts flicker out of step.
                float flicker = 0.8f + 0.2f * Mathf.PerlinNoise(Time.time * 2.5f, soul.Player);
                Color c = new Color(0.85f, 0.93f, 1f, 0.5f * soul.Alpha * flicker);
                soul.Mat.SetColor("_BaseColor", c);
                soul.Mat.SetColor("_EmissionColor", new Color(0.55f, 0.75f, 1f) * (0.9f * soul.Alpha * flicker));
                soul.Label.color = new Color(0.9f, 0.95f, 1f, soul.Alpha);
                Camera cam = Camera.main;
                if (cam != null)
                {
                    // Points the label's forward from the camera to the label, the orientation in
                    // which TextMeshPro text reads correctly from the camera.
                    soul.Label.transform.rotation = Quaternion.LookRotation(
                        soul.Label.transform.position - cam.transform.position);
                }
                if (soul.Arm != null) // bras tendu, léger balancement : l'indicatif
                {
                    // The arm hangs down from the shoulder. -82 degrees about X swings it nearly
                    // level along the ghost's forward, the killer direction, with ±3 degrees of
                    // sway.
                    soul.Arm.localRotation = Quaternion.Euler(-82f + Mathf.Sin(Time.time * 3f + soul.Player) * 3f,
                        0f, 0f);
                }
            }
            foreach (int p in gone)
            {
                _souls.Remove(p);
            }
        }

        /// <summary>
        /// The template is created once. Each ghost gets its own copy so its fade does not affect
        /// the others, and all of its parts share that copy.
        /// </summary>
        private Soul Build(int player, Vector3 at, float killerYaw)
        {
            if (_template == null)
            {
                _template = Ghost();
            }
            Soul soul = new Soul { Player = player, Mat = new Material(_template) };
            soul.Go = new GameObject("Soul");
            soul.Go.transform.position = at;
            bool pointing = killerYaw > -900f;
            // Local forward faces where the killer stood; a ghost without a killer direction faces
            // a random way.
            soul.Go.transform.rotation = Quaternion.Euler(
                0f, pointing ? killerYaw : UnityEngine.Random.Range(0f, 360f), 0f);
            // Corps primitif + tête sphérique + jupe + deux bras (un pendant, un qui pointe).
            Primitive(PrimitiveType.Capsule, new Vector3(0, 1.05f, 0), new Vector3(0.48f, 0.55f, 0.32f), null, soul);
            Primitive(PrimitiveType.Sphere, new Vector3(0, 1.78f, 0), new Vector3(0.30f, 0.34f, 0.30f), null, soul);
            Primitive(PrimitiveType.Cylinder, new Vector3(0, 0.45f, 0), new Vector3(0.36f, 0.40f, 0.28f), null, soul);
            Primitive(PrimitiveType.Capsule, new Vector3(-0.3f, 1.1f, 0), new Vector3(0.11f, 0.33f, 0.11f), null, soul);
            Transform arm = new GameObject("Arm").transform;
            arm.SetParent(soul.Go.transform, false);
            // Shoulder pivot: the arm capsule hangs 0.32 below it, so rotations swing it from the
            // shoulder.
            arm.localPosition = new Vector3(0.28f, 1.42f, 0);
            Primitive(PrimitiveType.Capsule, new Vector3(0, -0.32f, 0), new Vector3(0.11f, 0.33f, 0.11f), arm, soul);
            soul.Arm = pointing ? arm : null;
            if (!pointing)
            {
                arm.localRotation = Quaternion.Euler(0f, 0f, 10f);
            }
            // Nom.
            GameObject label = new GameObject("Name");
            label.transform.SetParent(soul.Go.transform, false);
            label.transform.localPosition = new Vector3(0, 2.25f, 0);
            soul.Label = label.AddComponent<TextMeshPro>();
            soul.Label.text = PlayerLookup.ByIndex(player)?.PlayerData.Username.ToString() ?? "?";
            soul.Label.fontSize = 3f;
            soul.Label.alignment = TextAlignmentOptions.Center;
            soul.Label.color = new Color(1, 1, 1, 0);
            // Brume + voix basse.
            Mist(soul.Go.transform);
            AudioClip moan = Clip("SOUL_MOAN");
            if (moan != null)
            {
                // Looped 3D moan that fades linearly to silence at 12 m and is destroyed with the
                // ghost.
                AudioSource src = soul.Go.AddComponent<AudioSource>();
                src.clip = moan;
                src.loop = true;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 1.5f;
                src.maxDistance = 12f;
                src.volume = 0.5f;
                src.outputAudioMixerGroup = AudioManager.Instance != null
                    ? AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.MAP) : null;
                src.Play();
            }
            return soul;
        }

        /// <summary>
        /// Alpha-blended transparency with depth writes off, so ghosts don't hide what is behind
        /// them. Emission is on so that _EmissionColor glows.
        /// </summary>
        private static Material Ghost()
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Material m = new Material(sh) { name = "Soul (ghost)" };
            m.SetFloat("_Surface", 1);
            m.SetFloat("_Blend", 0);
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = (int)RenderQueue.Transparent;
            m.EnableKeyword("_EMISSION");
            m.SetFloat("_Smoothness", 0.2f);
            return m;
        }

        /// <summary>
        /// Soft discs rise from a flat circle of radius 1.6 around the ghost's feet. They stay
        /// where emitted in world space and fade in and out over their lifetime.
        /// </summary>
        private static void Mist(Transform parent)
        {
            GameObject go = new GameObject("Mist");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * 0.2f;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 4f);
            main.startSpeed = 0.1f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startColor = new Color(0.85f, 0.92f, 1f, 0.2f);
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 10f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.6f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            Texture2D disc = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            disc.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Pixel centres are mapped to -1..1, and alpha is (1 - r)²: 1 at the centre,
                    // 0.25 at half radius, 0 from the edge outward.
                    Vector2 p = new Vector2((x + 0.5f) / 32f * 2f - 1f, (y + 0.5f) / 32f * 2f - 1f);
                    float r = p.magnitude;
                    disc.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(1f - r) * Mathf.Clamp01(1f - r)));
                }
            }
            disc.Apply();
            go.GetComponent<ParticleSystemRenderer>().material = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = disc,
                renderQueue = (int)RenderQueue.Transparent + 100,
            };
            ps.Play();
        }

        private static AudioClip Clip(string key)
        {
            AudioManager.AudioBank bank = AudioManager.Instance != null ? AudioManager.Instance.soundBank : null;
            // Null when the audio manager, its bank, its dictionary or the key is missing; Build
            // then skips the moan.
            return bank == null || bank.dictionary == null || !bank.dictionary.TryGetValue(key, out AudioClip c) ? null : c;
        }

        private sealed class Soul
        {
            public int Player;
            public GameObject Go;
            public Transform Arm;
            public Material Mat;
            public TextMeshPro Label;
            public float Alpha;
        }

        private readonly Dictionary<int, Soul> _souls = new Dictionary<int, Soul>();
        private Material _template;

        private static void Primitive(PrimitiveType type, Vector3 pos, Vector3 scale,
            Transform parent, Soul soul)
        {
            GameObject go = GameObject.CreatePrimitive(type); // en place de modèle Lycans : primitif posé à la volée
            // Colliders are removed so ghosts don't collide with anything.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent ?? soul.Go.transform, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            Renderer rend = go.GetComponent<Renderer>();
            rend.sharedMaterial = soul.Mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
        }
    }
}
