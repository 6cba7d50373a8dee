/*
 * Registers a single-use magnifier item: a plugin that records deaths on the server and reveals
 * them privately to whoever inspects a body. A kill hook stores each victim's death time, cause,
 * killer and the killer's position in a per-player map, which is cleared on entering the pregame.
 * About four seconds after a kill, Update turns the killer's movement since the kill into an
 * escape bearing. When the item is used, Inspect packs age, cause and bearing into one int and
 * broadcasts it. Each client decodes it in ShowResult, and only the local user shows a toast and a
 * chalk arrow.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.MagnifierItem
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.item.magnifier";
        public const string Name = "Lycans Magnifier Item";
        public const string Version = "1.0.1";
        public const string Status = "test";
        /// <summary>
        /// Action name shared by the Broadcast in Inspect and the handler registered in Awake; both
        /// sides must use the same string.
        /// </summary>
        const string ResultAction = "magnifier.result";
        /// <summary>
        /// Cause codes fit the 2-bit cause field of the packed result.
        /// </summary>
        const int CauseUnknown = 0;
        const int CauseWolf = 1;
        const int CauseShot = 2;
        /// <summary>
        /// 511 is the largest 9-bit value. It marks "no bearing" and also serves as the mask for
        /// the direction field when decoding; valid bearings are 0–359.
        /// </summary>
        const int NoDirection = 511;
        const int PregamePriority = 112;
        const float Reach = 3f;
        /// <summary>
        /// Seconds to wait after a kill before sampling the killer's position to derive the escape
        /// bearing.
        /// </summary>
        const float TrackSeconds = 4f;
        const float ArrowSeconds = 15f;
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<bool> _showCause;
        static ConfigEntry<bool> _showDirection;

        // Mémoire des morts de cette partie, par index de joueur (côté serveur).
        static readonly Dictionary<int, Death> Deaths = new Dictionary<int, Death>();

        /// <summary>
        /// Per-victim record. Direction stays -1 until a bearing is known, and Tracked means Update
        /// no longer needs to sample this death.
        /// </summary>
        sealed class Death
        {
            public float Time;
            public int Cause;
            public PlayerRef Killer;
            public Vector3 KillerStart;
            public bool Tracked;
            public float Direction = -1f;
        }

        static Sprite _icon;

        public static Sprite IconSprite
        {
            // portrait du modèle, sinon icône peinte
            get
            {
                // Built once and cached. ModelIcon returns null on failure, in which case the
                // painted icon is used instead.
                if (_icon != null) return _icon;
                return _icon = ItemVisuals.ModelIcon(BuildVisual) ?? MakeIcon();
            }
        }

        void Awake()
        {
            Log.Use(Logger);
            // When the guard refuses, nothing is bound or registered, so the item, the kill hook
            // and the result handler are all absent.
            if (!DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (nouvel objet).");
            _showCause = Config.Bind("Général", "RevelerCause", true, "La loupe dit comment la victime est morte.");
            _showDirection = Config.Bind("Général", "RevelerDirection", true,
                                         "La loupe montre par où le tueur est parti.");
            ModRegistry.Register(Guid, new[] { "item:magnifier" });
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                             .Chapter("items", "Une loupe pour examiner un cadavre : depuis quand, "
                                 + "comment, et par où est parti le tueur.")
                             .Wiki(
                "<b>Nouvel objet</b>\n"
                + "La <b>Loupe</b> : utilise-la <b>près d'un cadavre</b> pour l'examiner (usage unique).\n"
                + "• Tu apprends <b>depuis combien de temps</b> il est mort et <b>comment</b> "
                + "(griffes de loup, balle, autre).\n"
                + "• Une <b>flèche à la craie</b> apparaît au sol, pour toi seul : la <b>direction prise "
                + "par le tueur</b> juste après le meurtre.\n"
                + "• Personne d'autre ne voit le résultat : à toi de convaincre le village.")
                             .AddBool("Révéler la cause", () => _showCause.Value,
                                      v => _showCause.Value = v, "La loupe dit comment la victime est morte.")
                             .AddBool("Révéler la direction", () => _showDirection.Value,
                                      v => _showDirection.Value = v,
                                      "Flèche au sol vers où le tueur est parti.");
            ModConfigPanel.EnsureInstalled();
            // Kit modulaire : définition unique, les shops en lisent les prix.
            CustomItems.Define("MagnifierItem",
                typeof(MagnifierItem),
                BuildVisual, 1f, () => _enabled.Value);
            CustomItems.DefineInfo("MagnifierItem", () => IconSprite, "Loupe", "Magnifier");

            // résultat privé à l'utilisateur
            ActionRequests.Register(ResultAction, (user, value, pos) => ShowResult(user, value, pos));

            // Mémoire des morts : remise à zéro au pregame
            GameStateRules.AfterEnter(GameState.EGameState.Pregame, PregamePriority, Name, _ => Deaths.Clear());
            // Enregistre chaque mort côté serveur : heure, tueur, position du tueur et cause.
            On.PlayerController.Rpc_Kill += (orig, self, killer) =>
            {
                // Captured before orig runs, so only an alive-to-dead transition is recorded; a
                // repeated kill on an already dead player adds nothing.
                bool wasAlive = self != null && self.IsDead != true;
                orig(self, killer);
                // Only the instance with state authority records deaths, so the map is filled on
                // the server side. A later death of the same index overwrites the earlier entry.
                if (!wasAlive || self.IsDead != true || self.Object == null
                    || !self.Object.HasStateAuthority) return;
                var killerController = killer != PlayerRef.None ? PlayerRegistry.GetPlayer(killer) : null;
                Deaths[self.Index] = new Death
                {
                    Time = Time.time,
                    Killer = killer,
                    KillerStart = killerController != null
                        ? killerController.transform.position : Vector3.zero,
                    Cause = (killerController == null) ? CauseUnknown
                        : (killerController.Role == PlayerController.PlayerRole.Wolf ? CauseWolf : CauseShot),
                    Tracked = killerController == null,
                };
            };

            Logger.LogInfo(Name + " " + Version + " chargé (actif=" + _enabled.Value + ").");
        }

        void Update()
        {
            // quelques secondes après le meurtre, la direction de fuite du tueur est le vecteur
            // de son déplacement depuis le coup ; immobile, on garde « inconnu »
            foreach (var d in Deaths.Values)
            {
                // Each death is sampled exactly once, on the first frame at least TrackSeconds
                // after the kill.
                if (d.Tracked || Time.time < d.Time + TrackSeconds) continue;
                d.Tracked = true;
                var killer = PlayerRegistry.GetPlayer(d.Killer);
                if (killer == null) continue;
                var delta = killer.transform.position - d.KillerStart;
                delta.y = 0f;
                // Horizontal moves of 1 unit or less leave Direction at -1. Atan2(x, z) measures
                // the angle from +z toward +x: a delta of (1, 0, 0) gives 90, and (0, 0, -2) gives
                // 180. Repeat maps negative angles into [0, 360).
                if (delta.magnitude > 1f)
                    d.Direction = Mathf.Repeat(Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 360f);
            }
        }

        // mort la plus proche à portée
        internal static PlayerController NearestCorpse(PlayerController player)
        {
            if (player == null || !PlayerLookup.Ready) return null;
            PlayerController best = null;
            // Starting at Reach means only bodies strictly closer than 3 units qualify. On equal
            // distances the first one visited is kept.
            float bestDistance = Reach;
            PlayerRegistry.ForEach(p =>
            {
                // Skips living players and the inspector themselves.
                if (p == null || p.IsDead != true || p == player) return;
                float d = Vector3.Distance(p.transform.position, player.transform.position);
                if (d < bestDistance)
                {
                    best = p;
                    bestDistance = d;
                }
            });
            return best;
        }

        // 12 bits temps + 2 bits cause + 9 bits direction + 1 bit valide
        internal static void Inspect(PlayerController user, PlayerController corpse)
        {
            Death deathRecord;
            Deaths.TryGetValue(corpse.Index, out deathRecord);
            // The age is clamped to the 12-bit range 0–4095 s. With no record, 4095 is sent, but
            // the valid bit is 0, so the receiver ignores it.
            int time = deathRecord != null ? Mathf.Clamp(Mathf.RoundToInt(Time.time - deathRecord.Time), 0, 4095)
                : 4095;
            int cause = deathRecord != null && _showCause.Value ? deathRecord.Cause : CauseUnknown;
            // RoundToInt can yield 360 (for example from 359.6), and % 360 folds it back to 0, so
            // the value stays below the 511 sentinel.
            int direction = deathRecord != null && _showDirection.Value && deathRecord.Direction >= 0f
                ? Mathf.RoundToInt(deathRecord.Direction) % 360 : NoDirection;
            int valid = deathRecord != null ? 1 : 0;
            // Worked example: age 75 s, wolf, bearing 90 and valid gives 75 | 1<<12 | 90<<14 |
            // 1<<23 = 75 + 4096 + 1474560 + 8388608 = 9867339. Only 24 bits are used, so the int
            // stays positive.
            ActionRequests.Broadcast(ResultAction, user,
                                     time | (cause << 12) | (direction << 14) | (valid << 23),
                                     corpse.transform.position);
            Log.Info("[Magnifier] " + user.PlayerData.Username + " examine " + corpse.PlayerData.Username + ".");
        }

        static void ShowResult(PlayerController user, int value, Vector3 corpse)
        {
            // privé : seul l'utilisateur local concerné affiche le résultat
            if (user == null || user != PlayerController.Local) return;
            // Decoding mirrors the layout in Inspect. For example, 9867339 decodes to time 75,
            // cause 1, direction 90 and valid true.
            int time = value & 4095;
            int cause = (value >> 12) & 3;
            int direction = (value >> 14) & NoDirection;
            bool valid = ((value >> 23) & 1) != 0;
            // With an age of 75, this produces "Died 1 min 15 s ago."
            string age = valid
                ? (time >= 60
                    ? Translations.Text(
                        "Mort il y a " + (time / 60) + " min " + (time % 60) + " s.",
                        "Died " + (time / 60) + " min " + (time % 60) + " s ago.")
                    : Translations.Text(
                        "Mort il y a " + time + " s.",
                        "Died " + time + " s ago."))
                : Translations.Text(
                    "Impossible de dire depuis quand il est mort.",
                    "Impossible to tell when they died.");
            // The fallbacks read this client's own config. An unknown cause shows "no struggle"
            // only when cause reveal is on and a record existed; otherwise the line is omitted.
            string how = cause == CauseWolf
                ? Translations.Text("Des traces de griffes : un loup.",
                                    "Claw marks: a werewolf.")
                : cause == CauseShot
                    ? Translations.Text("Une blessure par balle.", "A gunshot wound.")
                    : _showCause.Value && valid
                        ? Translations.Text("Aucune trace de lutte.",
                                            "No sign of a struggle.")
                        : "";
            // The "no trail" line appears only for a valid record with a known killer. It covers a
            // killer who moved 1 unit or less, or who left the registry before sampling.
            string way = direction != NoDirection
                ? Translations.Text("La flèche montre par où le tueur est parti.",
                                    "The arrow shows where the killer went.")
                : valid && cause != CauseUnknown && _showDirection.Value
                    ? Translations.Text("Le tueur n'a pas laissé de piste.", "The killer left no trail.")
                    : "";
            // Empty parts are dropped, so the toast never contains blank lines.
            ModToast.Show(age
                + (how != "" ? "\n" + how : "")
                + (way != "" ? "\n" + way : ""), 8f);
            if (direction != NoDirection) ShowArrow(corpse, direction);
        }

        // flèche à la craie au sol, locale : une tige et deux tirets en V, effacée après ArrowSeconds.
        static void ShowArrow(Vector3 corpse, float yaw)
        {
            Vector3 at;
            // The ray starts 1 unit above the body and reaches 3 units down, ignoring triggers. If
            // it hits nothing, the arrow sits at the body's own position.
            bool hit = Physics.Raycast(corpse + Vector3.up, Vector3.down, out var ground, 3f,
                                       Physics.AllLayers, QueryTriggerInteraction.Ignore);
            at = hit ? ground.point : corpse;
            var root = new GameObject("MagnifierArrow");
            // Lifted 2 cm so the flat shapes are not buried in the ground surface. The yaw turns
            // local +z, the arrow's length axis, toward the bearing.
            root.transform.SetPositionAndRotation(at + Vector3.up * 0.02f,
                                                  Quaternion.Euler(0f, yaw, 0f));
            var color = new Color(1f, 0.95f, 0.6f); // craie
            // A shaft from z 0 to 1.2. The two dashes below, angled ±40°, sit near its tip to form
            // the head.
            ItemVisuals.AddPart(root.transform, new ItemVisuals.Part(PrimitiveType.Cube,
                new Vector3(0f, 0f, 0.6f), new Vector3(0.08f, 0.01f, 1.2f), color));
            ItemVisuals.AddPart(root.transform, new ItemVisuals.Part(PrimitiveType.Cube,
                new Vector3(-0.13f, 0f, 1.05f), new Vector3(0.08f, 0.01f, 0.4f), color,
                new Vector3(0f, 40f, 0f)));
            ItemVisuals.AddPart(root.transform, new ItemVisuals.Part(PrimitiveType.Cube,
                new Vector3(0.13f, 0f, 1.05f), new Vector3(0.08f, 0.01f, 0.4f), color,
                new Vector3(0f, -40f, 0f)));
            // The arrow exists only on this client and removes itself after 15 s.
            UnityEngine.Object.Destroy(root, ArrowSeconds);
        }

        // Formes génériques primitives superposées
        static GameObject BuildVisual()
        {
            // lentille gris-bleu, cerclage sombre, manche brun
            return ItemVisuals.Build("MagnifierVisual",
                new ItemVisuals.Part(PrimitiveType.Cylinder, new Vector3(0f, 0.02f, 0.08f),
                    new Vector3(0.16f, 0.01f, 0.16f), new Color(0.7f, 0.85f, 0.95f)),
                new ItemVisuals.Part(PrimitiveType.Cylinder, new Vector3(0f, 0.015f, 0.08f),
                    new Vector3(0.18f, 0.008f, 0.18f), new Color(0.3f, 0.3f, 0.32f)),
                new ItemVisuals.Part(PrimitiveType.Cube, new Vector3(0f, 0.02f, -0.07f),
                    new Vector3(0.035f, 0.035f, 0.14f), new Color(0.45f, 0.28f, 0.12f)));
        }

        // Case d'inventaire : cercle gris-bleu (lentille de loupe), manche brun en diagonale.
        static Sprite MakeIcon() => ItemVisuals.Icon((x, y) =>
        {
            // The lens is a circle centred at (0.4, 0.6) with radius 0.2. Distances from 0.16 to
            // 0.2 form the rim, and the upper-left corner of the lens is a highlight.
            float dist = Vector2.Distance(new Vector2(x, y), new Vector2(0.4f, 0.6f));
            if (dist < 0.2f)
            {
                if (dist > 0.16f) return new Color(0.35f, 0.35f, 0.38f);   // anneau
                if (x < 0.36f && y > 0.62f) return new Color(0.9f, 0.97f, 1f); // reflet
                return new Color(0.65f, 0.82f, 0.95f, 0.9f);
            }
            // The handle is every pixel within 0.05 of the segment running down and right from the
            // lens.
            if (ItemVisuals.Segment(x, y, new Vector2(0.53f, 0.46f), new Vector2(0.82f, 0.16f)) < 0.05f)
                return new Color(0.45f, 0.28f, 0.12f);
            return Color.clear;
        });
    }

    /// <summary>
    /// These constants are separate from the ones on Plugin; the BepInPlugin attribute reads
    /// Plugin's Guid, Name and Version.
    /// </summary>
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.MagnifierItem";
        public const string PLUGIN_NAME = "LycansMod.MagnifierItem";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
