/*
 * Adds a cursed candle item that a player drops at their feet: it burns for a set time, lights a
 * radius, and other mods can query that light through the InLight and Nearest callbacks published
 * to CandleHooks. The host decides placement and snuffing. ServerPlace picks a ground point and
 * broadcasts the place action, and a client's snuff request reaches ServerSnuff, which checks it
 * and broadcasts the snuff action. Every peer's OnPlaced and OnSnuffed handlers then keep the
 * static Candles list in step and build or destroy the scene objects. Update animates live candles
 * and drops expired ones, and entering pregame clears all candles and cursed lanterns.
 */
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMod.CursedCandleItem
{
    // =====================================================================
    //  Lycans — Bougie :
    //  un petit objet qu'on POSE à ses pieds. Elle brûle un temps donné
    //  et émet une lumière VIOLETTE.
    //
    //     Tant qu'elle brûle, sur TOUS les joueurs de la partie :
    //       - le Cercle du Nécromancien se révèle ;
    //       - les spectres apparaissent en VIOLET devant soi et ne peuvent
    //         plus toucher personne ; ils fuient la lumière ;
    //       - les chauves-souris s'enfuient.
    //     Dès qu'elle est éteinte, tout redevient normal.
    // =====================================================================
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is the key passed to ModRegistry.Register, and Status goes to DevMode.Guard, which
        /// can end Awake early.
        /// </summary>
        public const string Guid = "lycans.item.candle";
        public const string Name = "Lycans Cursed Candle Item";
        public const string Version = "1.0.2";
        public const string Status = "test";

        /// <summary>
        /// The host broadcasts PlaceAction and SnuffAction and every peer handles them, while
        /// SnuffRequest only carries a player's wish to snuff a candle to the host.
        /// </summary>
        private const string PlaceAction = "candle.place";
        private const string SnuffAction = "candle.snuff";
        private const string SnuffRequest = "candle.snuffRequest";

        /// <summary>Rang d'exécution du <c>before Interact</c>.</summary>
        private const int InteractPriority = 71;
        /// <summary>Rang du candidat choisi par <c>GetClosestObject</c>.</summary>
        private const int ObjectTargetPriority = 71;
        /// <summary>Rang du nettoyage à l'entrée du pré-jeu.</summary>
        private const int PregamePriority = 126;
        /// <summary>
        /// These stay null until Awake binds them, which is why Enabled and Radius check for null
        /// before reading.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _seconds;
        private static ConfigEntry<float> _radius;

        /// <summary>
        /// Stays false when Awake stopped at the DevMode guard, because the entry was never bound.
        /// </summary>
        public static bool Enabled => _enabled != null && _enabled.Value;

        // Violet : la couleur de la bougie maudite.
        private static readonly Color Violet = new Color(0.62f, 0.25f, 1f);

        /// <summary>
        /// Lit candles on this peer: OnPlaced adds them and Remove takes them out. Peers have no
        /// shared id, so a candle is identified by its position, matched within 0.3 m by Find.
        /// </summary>
        private static readonly List<Candle> Candles = new List<Candle>();
        /// <summary>
        /// Cached interaction layer, where -1 means not looked up yet.
        /// </summary>
        private static int _layer = -1;

        private static UnityEngine.Sprite _icon;
        /// <summary>
        /// Icône de l'objet, générée à la première demande.
        /// </summary>
        public static UnityEngine.Sprite IconSprite => _icon != null ? _icon : _icon = MakeIcon();
        /// <summary>
        /// Rayon de lumière en mètres — configurable (pas de valeur câblée en dur).
        /// Même rayon sur la lumière Unity, la zone d'allumage et le preview.
        /// </summary>
        public static float Radius => _radius == null ? 12f : Mathf.Clamp(_radius.Value, 3f, 40f);

        /// <summary>
        /// Per-candle state kept on each peer: the placement point, the burn window and the scene
        /// parts Update animates.
        /// </summary>
        private sealed class Candle
        {
            public Vector3 At;
            /// <summary>
            /// Lit and Until are local Time.time seconds, with Until = Lit + burn seconds.
            /// </summary>
            public float Lit;       // temps de pose
            public float Until;     // temps d'extinction
            public GameObject Go;
            public Transform Wax;   // hauteur de la flamme
            public Transform Flame;
            public UnityEngine.Light Light;
        }

        // =================================================================
        //  Initialisation
        // =================================================================
        private void Awake()
        {
            LycansMods.Shared.Log.Use(Logger);
            // Returning here leaves every config entry null, so the item stays disabled and Radius
            // reports its 12 m default.
            if (!LycansMods.Shared.DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut (période d'Halloween).");
            _seconds = Config.Bind("Général", "DureeSecondes", 60, "Temps que la bougie brûle.");
            _radius = Config.Bind("Général", "RayonLumiere", 12f, "Rayon de sa lumière (m) : ce qu'elle révèle et repousse.");
            LycansMods.Shared.AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            LycansMods.Shared.Translations.Add("CANDLE_UI_SNUFF", "Souffler la bougie", "Blow out the candle", "Kerze auspusten", "Apagar la vela", "Mumu söndür", "Spegni la candela");
            LycansMods.Shared.ModRegistry.Register(Guid, new[] { "item:candle" });
            LycansMods.Shared.ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v).Chapter("items", "Une bougie maudite : sa lumière violette révèle ce qui se cache dans la nuit.").Wiki(
                "<b>Nouvel objet</b> · pack <b>Halloween</b>\n" +
                "La <b>Bougie maudite</b> : utilise-la pour la <b>poser allumée</b> à tes pieds. Elle brûle <b>60 s</b> et éclaire en <b>violet</b> autour d'elle (12 m).\n" +
                "Dans sa lumière, pour <b>tout le monde</b> :\n" +
                "• le <b>cercle du Nécromancien</b> se révèle ;\n" +
                "• les <b>spectres</b> apparaissent en violet vif, <b>ne touchent plus personne</b> et fuient la lumière ;\n" +
                "• les <b>chauves-souris</b> s'enfuient.\n" +
                "N'importe qui peut <b>souffler la bougie</b> en la visant… le Nécromancien aussi.\n" +
                "• Bougie en main, vise une <b>lanterne</b> et utilise la bougie : au lieu de la poser, tu <b>maudis la lanterne</b> — elle s'allume en <b>violet</b> et a les mêmes pouvoirs, jusqu'à ce qu'on l'éteigne. La bougie <b>n'est pas consommée</b> : autant de lanternes que tu veux.")
                .AddInt("Durée (s)", () => _seconds.Value, v => _seconds.Value = v, 10, 300)
                .AddFloat("Rayon de lumière (m)", () => _radius.Value, v => _radius.Value = v, 3f, 40f);
            ModConfigPanel.EnsureInstalled();
            LycansMods.Shared.CustomItems.Define("CursedCandleItem", typeof(CursedCandleItem), BuildItemVisual, 1f, () => _enabled.Value);
            LycansMods.Shared.CustomItems.DefineInfo("CursedCandleItem", () => IconSprite, "Bougie maudite", "Cursed candle");
            // These adapters fit the shared (player, int, position) action signature: placement
            // ignores the player and snuffing ignores the int.
            LycansMods.Shared.ActionRequests.Register(PlaceAction, (PlayerController owner, int seconds, Vector3 at) => OnPlaced(at, seconds));
            LycansMods.Shared.ActionRequests.Register(SnuffAction, (PlayerController player, int _, Vector3 at) => OnSnuffed(at, player));
            // Only this handler does checks; ServerSnuff decides whether a snuff really gets
            // broadcast.
            LycansMods.Shared.ActionRequests.Register(SnuffRequest, (PlayerController player, int _, Vector3 at) => ServerSnuff(player, at));
            // Entering pregame removes candles and cursed lanterns, so none carry over into the
            // next game.
            LycansMods.Shared.GameStateRules.AfterEnter(GameState.EGameState.Pregame, PregamePriority, Name, _ => { Clear(); CursedLanterns.Clear(); });
            CursedLanterns.Install(gameObject);
            // Publie la lumière des bougies et des lanternes maudites pour les autres mods.
            LycansMods.Shared.CandleHooks.Publish(InLight, Nearest);
            // Prompt sur la bougie posée.
            LycansMods.Shared.ObjectTargetRules.Offer(ObjectTargetPriority, Name, ctx =>
            {
                // The prompt appears only when the target carries a CandleTag, is within 2.5 m,
                // and Find still matches a live candle, so a tag whose candle is gone gets no
                // prompt.
                var tag = ctx.Target != null ? ctx.Target.GetComponent<CandleTag>() : null;
                if (tag == null || ctx.Distance > 2.5f || Find(tag.At) == null) return false;
                GameManager.Instance.gameUI.UpdateInteraction("CANDLE_UI_SNUFF", Violet, Managers.InputActionName.Interact);
                return true;
            });
            // Souffler : demande envoyée à l'hôte, qui valide.
            LycansMods.Shared.InteractRules.Before(InteractPriority, Name, ctx =>
            {
                var tag = ctx.Target != null ? ctx.Target.GetComponent<CandleTag>() : null;
                // Outside the Play state the interaction is left to other rules.
                if (tag == null || GameManager.LocalGameState != GameState.EGameState.Play) return;
                // This is set before the send check, so the interaction counts as consumed even on
                // a peer that ShouldSendFrom keeps from sending.
                ctx.Handled = true;
                if (LycansMods.Shared.ActionRequests.ShouldSendFrom(ctx.Player))
                    LycansMods.Shared.ActionRequests.Request(SnuffRequest, ctx.Player, 0, tag.At);
            });

            // Places a candle only when the local player has state authority over their own
            // object.
            LycansMods.Shared.AdminCommands.Register("Bougie maudite", "Poser une bougie à mes pieds", () => { var p = PlayerController.Local; if (p != null && p.HasStateAuthority) ServerPlace(p); });
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        // =================================================================
        //  Le contrat partagé : publié dans CandleHooks.
        // =================================================================
        private static bool InLight(Vector3 p) { return Nearest(p).HasValue; }

        /// <summary>
        /// Looks for the nearest cursed lantern within Radius first, then lets any unexpired candle
        /// at that distance or closer win. For example, with Radius 12, a lantern at 8 m and a
        /// candle at 5 m return the candle, and a lone candle at 13 m returns null. Expired candles
        /// that Update has not removed yet are skipped.
        /// </summary>
        private static Vector3? Nearest(Vector3 p)
        {
            Vector3? best = CursedLanterns.Nearest(p, Radius);
            float bestD = best.HasValue ? Vector3.Distance(best.Value, p) : Radius;
            float now = Time.time;
            foreach (var c in Candles)
            {
                if (now > c.Until) continue;
                float d = Vector3.Distance(c.At, p);
                if (d <= bestD) { bestD = d; best = c.At; }
            }
            return best;
        }

        /// <summary>
        /// Returns the first candle within 0.3 m, so two candles placed closer than that cannot be
        /// told apart.
        /// </summary>
        private static Candle Find(Vector3 at)
        {
            foreach (var c in Candles)
                if (Vector3.Distance(c.At, at) < 0.3f) return c;
            return null;
        }

        // =================================================================
        //  Serveur : autorité sur la pose et l'extinction
        // =================================================================
        /// <summary>
        /// Pose une bougie devant le joueur, au sol si le terrain est trouvé.
        /// </summary>
        internal static void ServerPlace(PlayerController player)
        {
            // Starts 0.6 m in front of the player, then casts from 1 m above that point down 3 m
            // while ignoring triggers. A hit on a player's collider is rejected, and then the
            // unprojected point is kept.
            Vector3 at = player.transform.position + player.transform.forward * 0.6f;
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out var hit, 3f, ~0, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<PlayerController>() == null)
                at = hit.point;
            // The burn time is clamped to 10–300 s here no matter what the config holds, so every
            // peer receives the same duration.
            LycansMods.Shared.ActionRequests.Broadcast(PlaceAction, player, Mathf.Clamp(_seconds.Value, 10, 300), at);
            LycansMods.Shared.Achievements.ReportTo(player, "inc", "candles_lit");
            LycansMods.Shared.Log.Info($"[CursedCandle] {player.PlayerData.Username} pose une bougie maudite.");
        }

        private static void ServerSnuff(PlayerController player, Vector3 at)
        {
            var c = Find(at);
            // Refuses dead players and positions that match no candle. The 3.5 m limit below is
            // looser than the 2.5 m prompt range, leaving room for movement in transit.
            if (player == null || player.IsDead || c == null) return;
            if (Vector3.Distance(player.transform.position, c.At) > 3.5f) return;
            // Broadcasts the candle's stored position rather than the requested one, so Find on
            // each peer resolves the same candle.
            LycansMods.Shared.ActionRequests.Broadcast(SnuffAction, player, 0, c.At);
            LycansMods.Shared.Log.Info($"[CursedCandle] {player.PlayerData.Username} souffle une bougie maudite.");
        }

        private static void OnPlaced(Vector3 at, int seconds)
        {
            // Each peer times the candle from when it receives the broadcast, using its own clock.
            var c = new Candle { At = at, Lit = Time.time, Until = Time.time + seconds };
            BuildCandle(c);
            Candles.Add(c);
            AudioManager.PlayPosition("CANDLE_LIGHT", at + Vector3.up * 0.3f,
                AudioManager.MixerTarget.SFX, 18f, 0.9f);
        }

        private static void OnSnuffed(Vector3 at, PlayerController by)
        {
            var c = Find(at);
            // A snuff for a candle this peer no longer has, for example one that already expired
            // locally, is ignored.
            if (c == null) return;
            AudioManager.PlayPosition("CANDLE_SNUFF", c.At + Vector3.up * 0.3f,
                AudioManager.MixerTarget.SFX, 15f, 1f);
            Remove(c);
        }

        private static void Remove(Candle c)
        {
            if (c.Go != null) Destroy(c.Go);
            Candles.Remove(c);
        }

        private static void Clear()
        {
            // Copies the list first because Remove modifies Candles while it is being walked.
            foreach (var c in Candles.ToArray())
                Remove(c);
        }

        // =================================================================
        //  Visuel
        // =================================================================
        private static void BuildCandle(Candle c)
        {
            c.Go = new GameObject("CursedCandle");
            c.Go.transform.position = c.At;

            // Corps de cire sombre sur un socle.
            c.Wax = LycansMods.Shared.ItemVisuals.AddPart(c.Go.transform,
                new LycansMods.Shared.ItemVisuals.Part(PrimitiveType.Cylinder, new Vector3(0f, 0.11f, 0f),
                    new Vector3(0.07f, 0.11f, 0.07f), new Color(0.16f, 0.06f, 0.2f))).transform;
            LycansMods.Shared.ItemVisuals.AddPart(c.Go.transform,
                new LycansMods.Shared.ItemVisuals.Part(PrimitiveType.Cylinder, new Vector3(0f, 0.01f, 0f),
                    new Vector3(0.16f, 0.01f, 0.16f), new Color(0.12f, 0.04f, 0.15f)));

            // Flamme violette.
            var flame = LycansMods.Shared.ItemVisuals.AddPart(c.Go.transform,
                new LycansMods.Shared.ItemVisuals.Part(PrimitiveType.Sphere, new Vector3(0f, 0.25f, 0f),
                    new Vector3(0.035f, 0.07f, 0.035f), Violet));
            var fm = flame.GetComponent<Renderer>();
            // Swaps the flame part's material for a Sprites/Default one tinted paler than Violet.
            var mat = new Material(Shader.Find("Sprites/Default"));
            mat.color = new Color(0.85f, 0.6f, 1f);
            fm.sharedMaterial = mat;
            c.Flame = flame.transform;

            // Vraie lumière violette.
            var lg = new GameObject("Light");
            lg.transform.SetParent(c.Go.transform, false);
            lg.transform.localPosition = Vector3.up * 0.4f;
            c.Light = lg.AddComponent<UnityEngine.Light>();
            c.Light.type = LightType.Point;
            c.Light.color = Violet;
            // Update reassigns the range every frame, so a change to the radius setting reaches
            // lights that are already placed.
            c.Light.range = Radius;
            c.Light.intensity = 2.5f;
            c.Light.shadows = LightShadows.None;

            // Fumée violette qui monte.
            Smoke(c.Go.transform);

            // Un collider trigger pour que la bougie puisse être visée.
            var col = c.Go.AddComponent<SphereCollider>();
            // This small trigger sphere around the candle is what the interaction scan targets.
            col.center = Vector3.up * 0.15f;
            col.radius = 0.25f;
            col.isTrigger = true;

            // The tag holds the candle's position, which the prompt and interact rules pass to
            // Find and to the snuff request.
            c.Go.AddComponent<CandleTag>().At = c.At;
            // Couche d'interaction copiée depuis un objet vanilla.
            int layer = InteractLayer();
            // Includes inactive children, so every part of the candle can be hit by the
            // interaction scan.
            foreach (var t in c.Go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }

        /// <summary>
        /// Couche de scan du jeu, relevée sur un Loot vanilla pour les objets
        /// posés en cours de partie.
        /// </summary>
        private static int InteractLayer()
        {
            // With no Loot in the scene the layer falls back to 0. That value is cached too, since
            // 0 passes the >= 0 check, so the lookup never runs again.
            if (_layer >= 0) return _layer;
            var source = UnityEngine.Object.FindObjectOfType<Loot>();
            var col = source != null ? source.GetComponentInChildren<Collider>(true) : null;
            _layer = col != null ? col.gameObject.layer : 0;
            return _layer;
        }

        private static void Smoke(Transform parent)
        {
            var g = new GameObject("Smoke");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = Vector3.up * 0.32f;
            var ps = g.AddComponent<ParticleSystem>();
            // Stops and clears the new system before setting it up; Play at the end starts it
            // again.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            // World simulation space lets particles that were already emitted stay where they are
            // instead of moving with the candle object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = 0.25f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            main.startColor = new Color(0.55f, 0.35f, 0.7f, 0.35f);
            var emission = ps.emission;
            emission.rateOverTime = 6f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 8f;
            shape.radius = 0.01f;
            shape.rotation = new Vector3(-90f, 0f, 0f);   // surface (+Z) tournée vers le haut (+Y) : fumée qui monte
            var pr = g.GetComponent<ParticleSystemRenderer>();
            pr.material = new Material(Shader.Find("Sprites/Default"));
            ps.Play();
        }

        private void Update()
        {
            float now = Time.time;
            // Walks the list backwards so Remove can delete the current entry without skipping the
            // next one.
            for (int i = Candles.Count - 1; i >= 0; i--)
            {
                var c = Candles[i];
                if (now > c.Until) { Remove(c); continue; }
                // Fraction of burn time left, with the total kept at 1 s or more; a 60 s candle 15
                // s after lighting gives 45/60 = 0.75.
                float left = Mathf.Clamp01((c.Until - now) / Mathf.Max(1f, c.Until - c.Lit));
                // Vacillement : la flamme clignote et la cire baisse avec le temps.
                float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(now * 6f, c.At.x);
                // Wax height shrinks from scale 0.11 to 0.0275 as left goes to 0. Unity's cylinder
                // is 2 units tall, so setting local y to the scale keeps the base on the ground,
                // and the flame sits at twice the scale plus 0.035.
                c.Wax.localScale = new Vector3(0.07f, 0.11f * Mathf.Lerp(0.25f, 1f, left), 0.07f);
                c.Wax.localPosition = new Vector3(0f, c.Wax.localScale.y, 0f);
                c.Flame.localPosition = new Vector3(Mathf.Sin(now * 9f) * 0.004f, c.Wax.localScale.y * 2f + 0.035f, 0f);
                c.Flame.localScale = new Vector3(0.035f, 0.07f * flicker, 0.035f);
                // S'éteint presque sur les dernières secondes : l'effet s'estompe
                // (les pouvoirs passent par InLight, pas par l'intensité).
                c.Light.intensity = 2.5f * flicker * Mathf.Clamp01((c.Until - now) / 4f);
                c.Light.range = Radius;
            }
        }

        /// <summary>Objet bougie en main : cire sombre et mèche.</summary>
        private static GameObject BuildItemVisual()
        {
            // In-hand model: a dark wax cylinder with a thin dark wick on top.
            return LycansMods.Shared.ItemVisuals.Build("CursedCandleVisual",
                new LycansMods.Shared.ItemVisuals.Part(PrimitiveType.Cylinder, new Vector3(0f, 0.1f, 0f), new Vector3(0.06f, 0.1f, 0.06f), new Color(0.16f, 0.06f, 0.2f)),
                new LycansMods.Shared.ItemVisuals.Part(PrimitiveType.Cylinder, new Vector3(0f, 0.205f, 0f), new Vector3(0.006f, 0.01f, 0.006f), new Color(0.1f, 0.1f, 0.1f)))
                ;
        }

        private static Sprite MakeIcon()
        {
            // Colours each icon pixel from its offset d to the centre, checked in order: bright
            // flame core, violet flame ellipse, candle body and wick (lighter left of d.x −0.04),
            // base, then a faint halo around the flame that fades to clear 0.3 units away.
            return LycansMods.Shared.ItemVisuals.Icon((x, y) =>
            {
                var d = new Vector2(x - 0.5f, y - 0.5f);
                bool col = Mathf.Abs(d.x) < 0.11f && d.y > -0.36f && d.y < 0.12f;
                bool wick = Mathf.Abs(d.x + 0.07f) < 0.025f && d.y > 0f && d.y < 0.14f;
                bool cap = d.y > -0.42f && d.y <= -0.34f && Mathf.Abs(d.x) < 0.2f;
                var f = new Vector2(d.x / 0.07f, (d.y - 0.25f) / 0.12f);
                bool flame = f.magnitude < 1f;
                var fc = new Vector2(d.x / 0.035f, (d.y - 0.22f) / 0.06f);
                if (fc.magnitude < 1f) return new Color(1f, 0.9f, 1f);
                if (flame) return new Color(0.7f, 0.35f, 1f);
                if (col || wick) return d.x < -0.04f ? new Color(0.32f, 0.14f, 0.38f) : new Color(0.2f, 0.08f, 0.25f);
                if (cap) return new Color(0.35f, 0.3f, 0.28f);
                float halo = 1f - new Vector2(d.x, d.y - 0.25f).magnitude / 0.3f;
                return halo > 0f ? new Color(0.6f, 0.3f, 1f, halo * 0.35f) : Color.clear;
            });
        }
    }

    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.CursedCandleItem";
        public const string PLUGIN_NAME = "LycansMod.CursedCandleItem";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
