/*
 * Adds a single-use item that drops a temporary silence totem, with the totem kept only as local
 * visuals on each machine. Placing broadcasts a position and duration, and every machine that
 * receives it builds its own copy in the shared Totems list. IsSilent checks that list and is used
 * by the voice and audio hooks and published to other mods. Removal goes from aiming at a
 * TotemTag, through a remove request that is broadcast again as removed, to each machine dropping
 * the totems near that position. Update expires and animates totems, and entering Pregame clears
 * them all.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LycansMod.SilenceTotemItem;
using LycansMods.Shared;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace LycansMod.SilenceTotemItem
{
    /// <summary>
    /// Totem de silence : l'item se pose par une action diffusée, un totem reste
    /// visible et atteignable quelques secondes. Dans sa zone, les voix, les pas et
    /// les bruits sont étouffés ; n'importe qui peut le retirer.
    ///
    /// Le totem est visuel (pas d'objet réseau).
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.item.silence-totem";
        public const string Name = "Lycans Silence Totem Item";
        public const string Version = "1.0.2";
        public const string Status = "test";

        /// <summary>
        /// A remove request is not acted on directly: its handler rebroadcasts RemovedAction, and
        /// only that handler deletes totems.
        /// </summary>
        private const string PlaceAction = "silence.place";
        private const string RemoveAction = "silence.remove";
        private const string RemovedAction = "silence.removed";

        /// <summary>
        /// Reach is in metres and is checked only by the aiming rule that shows the remove prompt.
        /// </summary>
        private const int InteractPriority = 73;
        private const int ObjectTargetPriority = 73;
        private const float Reach = 2.5f;

        private static readonly Color Wood = new Color(0.16f, 0.12f, 0.1f);
        private static readonly Color Stone = new Color(0.12f, 0.14f, 0.18f);
        private static readonly Color Frost = new Color(0.35f, 0.75f, 1f);

        /// <summary>
        /// These are bound in Awake and stay null if the DevMode guard stops loading, so later
        /// readers depend on Awake having finished.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _seconds;
        private static ConfigEntry<float> _radius;

        /// <summary>
        /// One totem as known on this machine; Until is in Time.time seconds, and At is the key
        /// that removal messages match against.
        /// </summary>
        private sealed class Totem
        {
            public Vector3 At;
            public float Until;
            public GameObject Go;
            public Transform Crystal;
            public Light Light;
        }

        /// <summary>
        /// Shared by the audio hooks, which read it, and by Add, Update and Remove, which change
        /// it.
        /// </summary>
        private static readonly List<Totem> Totems = new List<Totem>();

        private static Sprite _icon;

        /// <summary>Icône : le modèle 3D du totem, photographié une fois puis mis en cache.</summary>
        public static Sprite IconSprite
        {
            get
            {
                // The model is built and photographed only on the first call; if ModelIcon returns
                // null, the drawn fallback is cached in its place.
                if (_icon != null) return _icon;
                _icon = ItemVisuals.ModelIcon(() => BuildModel("SilenceTotemIcon", 1f, out _))
                    ?? FallbackIcon();
                return _icon;
            }
        }

        private static Sprite FallbackIcon()
        {
            return ItemVisuals.Icon((x, y) =>
            {
                // Samples are drawn as rings around the centre: for example (0.5, 0.7) is 0.2
                // away, so it falls in the darker blue ring, and anything past 0.28 is
                // transparent.
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(0.5f, 0.5f));
                if (d < 0.12f) return Frost;
                if (d < 0.28f) return new Color(0.1f, 0.35f, 0.65f);
                return Color.clear;
            });
        }

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard refuses, nothing below is registered and the config entries remain
            // unbound.
            if (!DevMode.Guard(this, Name, Status)) return;

            _enabled = Config.Bind("Général", "Active", false, "Le totem de silence peut être trouvé et posé.");
            _seconds = Config.Bind("Général", "DureeSecondes", 30, "Durée de la zone silencieuse.");
            _radius = Config.Bind("Général", "RayonMetres", 8f, "Rayon de la zone silencieuse.");

            Translations.Add("SILENCE_UI_REMOVE", "Retirer le totem de silence", "Remove the silence totem",
                "Stille-Totem entfernen", "Quitar el tótem del silencio", "Sessizlik totemini kaldır",
                "Rimuovi il totem del silenzio");

            ModRegistry.Register(Guid, "item:silence-totem");
            // The duration slider runs from 5 to 120 seconds (30 * 4), the same range Place clamps
            // to.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("items", "Un totem qui étouffe les voix et les bruits dans une petite zone.")
                    .Wiki("<b>Nouvel objet</b>\nPose un <b>totem de silence</b> : dans sa zone, les <b>voix</b>, les <b>pas</b> et les <b>bruits</b> sont étouffés pendant un moment.\n• Bien visible une fois posé (cristal bleu, lueur).\n• N'importe qui peut le <b>retirer</b> en le visant.")
                    .AddInt("Durée (s)", () => _seconds.Value, v => _seconds.Value = v, 5, 30 * 4)
                    .AddFloat("Rayon (m)", () => _radius.Value, v => _radius.Value = v, 3f, 20f);
            ModConfigPanel.EnsureInstalled();

            // Objet personnalisé : modèle, icône et nom de la liste de préparation.
            CustomItems.Define("SilenceTotemItem", typeof(SilenceTotemItem), () => BuildModel("SilenceTotem", 1f, out _), 1f, () => _enabled.Value);
            CustomItems.DefineInfo("SilenceTotemItem", () => IconSprite, "Totem de silence", "Silence totem");

            // The handler gets the already clamped seconds and the snapped position and builds
            // this machine's copy.
            ActionRequests.Register(PlaceAction, (_, seconds, at) => Add(at, seconds));
            // Rebroadcasting with the requester's identity and the same position makes every
            // machine remove its own copy.
            ActionRequests.Register(RemoveAction, (player, _, at) => ActionRequests.Broadcast(RemovedAction, player, 0, at));
            ActionRequests.Register(RemovedAction, (_, __, at) => Remove(at));

            GameStateRules.AfterEnter(GameState.EGameState.Pregame, 131, Name, _ => Clear());

            // Publie le prédicat : les sons d'un autre mod s'étouffent si leur position
            // est en zone. Hooks MonoMod directs (aucune méthode d'un autre assemblage).
            SoundFieldHooks.PublishSilence(IsSilent);

            // The original Update runs first, so the zero volume set here is what stays for this
            // frame. A voice is muted if either the speaker or the local listener stands in a
            // zone.
            On.VoiceSpeaker.Update += (orig, self) =>
            {
                orig(self);
                if (self == null) return;
                PlayerController speaker = self._playerController;
                PlayerController listener = PlayerController.Local;
                if (speaker == null || listener == null) return;
                if (IsSilent(speaker.transform.position) || IsSilent(listener.transform.position))
                {
                    AudioSource source = self.GetComponent<AudioSource>();
                    if (source != null) source.volume = 0f;
                }
            };

            // Bruits : coupés si la source ET l'écouteur sont en zone.
            On.AudioManager.PlayPosition += (orig, clip, position, target, maxDistance, volume) =>
            {
                // Unlike voices, a positioned sound is dropped only when both the local listener
                // and the sound lie in a zone. With a radius of 8, a listener inside and a sound
                // 10 m from the totem still hear it. Returning null skips playback entirely.
                PlayerController local = PlayerController.Local;
                if (local != null && IsSilent(local.transform.position) && IsSilent(position))
                    return null;
                return orig(clip, position, target, maxDistance, volume);
            };
            On.AudioManager.PlayAndFollow += (orig, clip, target, mixer, maxDistance, volume) =>
            {
                PlayerController local = PlayerController.Local;
                // The same rule uses the followed target's current position; a null target always
                // falls through to normal playback.
                if (local != null && target != null && IsSilent(local.transform.position) && IsSilent(target.position))
                    return;
                orig(clip, target, mixer, maxDistance, volume);
            };

            // Retrait du totem : objet atteignable + action contextuelle (ObjectTargetRules).
            ObjectTargetRules.Offer(ObjectTargetPriority, Name, ctx =>
            {
                // GetComponentInParent lets aiming at any part of the totem find its tag. The
                // prompt is shown only within Reach and during Play.
                TotemTag aimed = ctx.Target != null ? ctx.Target.GetComponentInParent<TotemTag>() : null;
                if (aimed == null || ctx.Distance > Reach
                    || GameManager.LocalGameState != GameState.EGameState.Play) return false;
                GameManager.Instance.gameUI.UpdateInteraction("SILENCE_UI_REMOVE", Frost, Managers.InputActionName.Interact);
                return true;
            });
            InteractRules.Before(InteractPriority, Name, ctx =>
            {
                // Any interaction with a totem during Play is marked handled, even when this
                // machine does not send the request; the tag's stored position tells the others
                // which totem to remove.
                TotemTag tag = ctx.Target != null ? ctx.Target.GetComponentInParent<TotemTag>() : null;
                if (tag == null || GameManager.State.Current != GameState.EGameState.Play) return;
                ctx.Handled = true;
                if (ActionRequests.ShouldSendFrom(ctx.Player))
                {
                    ActionRequests.Request(RemoveAction, ctx.Player, 0, tag.At);
                }
            });

            // Places a totem in front of the local player, as if they had used the item.
            AdminCommands.Register("Objets", "Poser un totem de silence", () =>
            {
                if (PlayerController.Local != null) Place(PlayerController.Local);
            });

            Logger.LogInfo(Name + " " + Version + " chargé (actif=" + _enabled.Value + ").");
        }

        /// <summary>Modèle du totem : hampe en bois, deux bagues, cristal bleu.</summary>
        private static GameObject BuildModel(string name, float scale, out Transform crystal)
        {
            // Both offsets and sizes are multiplied, so the whole model scales uniformly; at the
            // placed scale of 1.8, the crystal's height of 0.46 becomes 0.828.
            Vector3 S(float x, float y, float z) { return new Vector3(x, y, z) * scale; }

            GameObject model = ItemVisuals.Build(name,
                new ItemVisuals.Part(PrimitiveType.Cylinder, S(0f, 0.02f, 0f), S(0.16f, 0.02f, 0.16f), Stone),
                new ItemVisuals.Part(PrimitiveType.Cylinder, S(0f, 0.20f, 0f), S(0.075f, 0.18f, 0.075f), Wood),
                // Bague basse et bague haute autour de la hampe.
                new ItemVisuals.Part(PrimitiveType.Cylinder, S(0f, 0.12f, 0f), S(0.095f, 0.012f, 0.095f), new Color(0.3f, 0.24f, 0.18f)),
                new ItemVisuals.Part(PrimitiveType.Cylinder, S(0f, 0.28f, 0f), S(0.095f, 0.012f, 0.095f), new Color(0.3f, 0.24f, 0.18f)),
                new ItemVisuals.Part(PrimitiveType.Cube, S(0f, 0.20f, 0.04f), S(0.03f, 0.05f, 0.012f), Frost,
                    glow: new Color(Frost.r, Frost.g, Frost.b, 1.2f)),
                new ItemVisuals.Part(PrimitiveType.Cylinder, S(0f, 0.385f, 0f), S(0.11f, 0.01f, 0.11f), Stone));

            // The crystal is added apart from the rest so that its transform can be returned and
            // spun by Update.
            crystal = ItemVisuals.AddPart(model.transform,
                new ItemVisuals.Part(PrimitiveType.Cube, S(0f, 0.46f, 0f), S(0.07f, 0.11f, 0.07f), Frost,
                    euler: new Vector3(0f, 45f, 0f), glow: new Color(Frost.r, Frost.g, Frost.b, 2f))).transform;

            return model;
        }

        /// <summary>Dépose un totem devant un joueur, diffusé à chaque machine.</summary>
        internal static void Place(PlayerController p)
        {
            // The point 0.7 m ahead is snapped to the first non-trigger surface hit by a ray cast
            // from 1 m above it and 3 m long, so ground up to 2 m below is found. With no hit, the
            // totem stays at the player's height.
            Vector3 at = p.transform.position + p.transform.forward * 0.7f;
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out RaycastHit hit, 3f, ~0, QueryTriggerInteraction.Ignore))
            {
                at = hit.point;
            }

            // Clamping before the broadcast gives every machine the same duration, whatever the
            // config holds.
            ActionRequests.Broadcast(PlaceAction, p, Mathf.Clamp(_seconds.Value, 5, 120), at);
        }

        private static void Add(Vector3 at, int seconds)
        {
            // The model is built inactive, so it must be positioned and activated here. The
            // trigger and tag make it aimable, and the tag keeps the broadcast position for
            // removal messages.
            GameObject go = BuildModel("SilenceTotemPlaced", 1.8f, out Transform crystal);
            go.transform.position = at;
            go.SetActive(true);
            ItemVisuals.MakeTargetable(go, 0.45f);
            go.AddComponent<TotemTag>().At = at;

            Light halo = new GameObject("Glow").AddComponent<Light>();
            halo.transform.SetParent(go.transform, false);
            halo.transform.localPosition = Vector3.up * 0.85f;
            halo.type = LightType.Point;
            halo.color = new Color(0.1f, 0.5f, 1f);
            // The light's range is capped at 6 m even when the silence radius is larger, so it
            // does not show the zone's full size.
            halo.range = Mathf.Min(_radius.Value, 6f);
            halo.intensity = 0.6f;

            // Until is based on this machine's clock, measured from when the broadcast arrived.
            Totems.Add(new Totem { At = at, Until = Time.time + seconds, Go = go, Crystal = crystal, Light = halo });
        }

        private static bool IsSilent(Vector3 p)
        {
            foreach (Totem t in Totems)
            {
                // Expiry is checked here too, since a totem can outlive Until until the next
                // Update. The distance is in 3D: a point 5 m across and 7 m up is 8.6 m away,
                // which is outside a radius of 8.
                if (Time.time <= t.Until && Vector3.Distance(p, t.At) <= _radius.Value) return true;
            }
            return false;
        }

        private void Update()
        {
            // The loop runs backwards because Remove deletes from the list during the loop.
            for (int i = Totems.Count - 1; i >= 0; i--)
            {
                Totem t = Totems[i];
                if (Time.time > t.Until) { Remove(t); continue; }
                if (t.Crystal != null) t.Crystal.Rotate(0f, 40f * Time.deltaTime, 0f, Space.World);
                // This replaces the initial intensity of 0.6 with a pulse between 0.3 and 0.7.
                if (t.Light != null) t.Light.intensity = 0.5f + 0.2f * Mathf.Sin(Time.time * 1.6f);
            }
        }

        private static void Remove(Vector3 at)
        {
            // Every totem within 0.4 m of the position is removed, so two totems placed almost on
            // top of each other go together.
            for (int i = Totems.Count - 1; i >= 0; i--)
            {
                if (Vector3.Distance(Totems[i].At, at) < 0.4f) Remove(Totems[i]);
            }
        }

        private static void Remove(Totem t)
        {
            if (t.Go != null)
            {
                foreach (Renderer r in t.Go.GetComponentsInChildren<Renderer>(true))
                {
                    // AddPart gives every part its own new material, so each one is destroyed
                    // along with the object.
                    if (r.sharedMaterial != null) UnityEngine.Object.Destroy(r.sharedMaterial);
                }
                UnityEngine.Object.Destroy(t.Go);
            }
            Totems.Remove(t);
        }

        private static void Clear()
        {
            // The list is copied first because Remove changes Totems during the loop.
            foreach (Totem t in Totems.ToArray()) Remove(t);
        }
    }

    /// <summary>Balise portée par le totem, pour le retirer par la visée ou l'action.</summary>
    internal sealed class TotemTag : MonoBehaviour
    {
        /// <summary>
        /// The position the totem was placed at, sent back in removal requests and matched within
        /// 0.4 m.
        /// </summary>
        public Vector3 At;
    }
}
