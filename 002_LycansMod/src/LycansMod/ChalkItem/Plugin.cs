using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.ChalkItem
{
    /// <summary>
    /// The chalk: an item whose holder draws or writes a poster (PosterEditor) and puts it on a
    /// wall; the host keeps the posters in ChalkState and every client shows them (Posters).
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Name = "Lycans Chalk Item";
        public const string Status = "test";

        private const string WordAction = "chalk.word";
        private const string VectorAction = "chalk.vector";
        private const string PostAction = "chalk.post";
        /// <summary>Rank of the rule that keeps the editing player still.</summary>
        private const int CanMovePriority = 60;

        private static readonly Color ChalkWhite = new Color(0.95f, 0.95f, 0.9f);

        private static ConfigEntry<bool> _enabled;
        private static bool _editing;
        private static Sprite _icon;

        /// <summary>The posters being received by the host, by player index.</summary>
        private static readonly Dictionary<int, Pending> Incoming = new Dictionary<int, Pending>();

        private sealed class Pending
        {
            public readonly int[] Words = new int[ChalkState.Rows];
            public readonly Vector3[] Vectors = new Vector3[3];
        }

        /// <summary>The posters' networked state; null until the hub's carrier is spawned.</summary>
        public static ChalkState State
        {
            get { return ModNetworkHub.Carrier != null ? ModNetworkHub.Carrier.GetComponent<ChalkState>() : null; }
        }

        public static Sprite IconSprite
        {
            get { return _icon != null ? _icon : (_icon = MakeIcon()); }
        }

        private void Awake()
        {
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status))
            {
                return;
            }
            _enabled = Config.Bind("Général", "Active", true, "La craie peut être trouvée et utilisée.");

            ModRegistry.Register(MyPluginInfo.PLUGIN_GUID, "item:chalk");
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("items", "Une craie pour dessiner ou écrire une affiche sur un mur.")
                .Wiki("<b>Nouvel objet</b>\nLa <b>craie</b> : utilise-la pour <b>dessiner</b> ou <b>écrire</b> (40 caractères) une affiche, puis vise un mur et utilise-la de nouveau pour l'y <b>poser</b>.\n• Tout le monde voit les affiches ; les huit dernières restent.");
            ModConfigPanel.EnsureInstalled();

            CustomItems.Define("ChalkItem", typeof(ChalkItem), BuildModel, 1f, () => _enabled.Value);
            CustomItems.DefineInfo("ChalkItem", () => IconSprite, "Craie", "Chalk");
            ModNetworkHub.Register<ChalkState>();

            // A poster travels to the host word by word (two 16-bit halves in x and y), then its
            // three vectors; the post puts it in a slot.
            ActionRequests.Register(WordAction, (p, row, halves) =>
            {
                if (p != null && row >= 0 && row < ChalkState.Rows)
                {
                    Receive(p).Words[row] = (int)halves.x | ((int)halves.y << 16);
                }
            });
            ActionRequests.Register(VectorAction, (p, which, v) =>
            {
                if (p != null && which >= 0 && which < 3)
                {
                    Receive(p).Vectors[which] = v;
                }
            });
            ActionRequests.Register(PostAction, (p, _, __) => ServerPost(p));

            CanMoveRules.Decide(CanMovePriority, Name,
                p => _editing && p != null && p == PlayerController.Local ? CanMoveDecision.Deny : CanMoveDecision.NoOpinion);

            gameObject.AddComponent<PosterEditor>();
            gameObject.AddComponent<Posters>();
            Logger.LogInfo($"{Name} {MyPluginInfo.PLUGIN_VERSION} chargé (actif={_enabled.Value}).");
        }

        /// <summary>The editing screen holds the cursor: the local player stays still meanwhile.</summary>
        internal static void SetEditing(bool editing)
        {
            _editing = editing;
        }

        /// <summary>Carries the poster (64 packed words) and its place to the host.</summary>
        internal static void SendPoster(int[] words, Vector3 point, Vector3 normal, Vector3 up)
        {
            PlayerController local = PlayerController.Local;
            if (local == null || words == null)
            {
                return;
            }
            for (int row = 0; row < ChalkState.Rows && row < words.Length; row++)
            {
                ActionRequests.Request(WordAction, local, row, new Vector3(words[row] & 0xFFFF, (words[row] >> 16) & 0xFFFF, 0f));
            }
            ActionRequests.Request(VectorAction, local, 0, point);
            ActionRequests.Request(VectorAction, local, 1, normal);
            ActionRequests.Request(VectorAction, local, 2, up);
            ActionRequests.Request(PostAction, local, 0);
        }

        private static Pending Receive(PlayerController p)
        {
            Pending pending;
            if (!Incoming.TryGetValue(p.Index, out pending))
            {
                pending = new Pending();
                Incoming[p.Index] = pending;
            }
            return pending;
        }

        /// <summary>Host: the received poster goes into the next slot (the oldest is replaced).</summary>
        private static void ServerPost(PlayerController p)
        {
            Pending pending;
            ChalkState state = State;
            if (p == null || state == null || !Incoming.TryGetValue(p.Index, out pending))
            {
                return;
            }
            Incoming.Remove(p.Index);
            int slot = state.Write(pending.Words, pending.Vectors[0], pending.Vectors[1], pending.Vectors[2]);
            Log.Info("[Chalk] " + p.PlayerData.Username + " pose une affiche (emplacement " + slot + ").");
        }

        /// <summary>A stick of white chalk.</summary>
        private static GameObject BuildModel()
        {
            return ItemVisuals.Build("ChalkVisual",
                new ItemVisuals.Part(PrimitiveType.Cylinder, new Vector3(0f, 0.02f, 0f), new Vector3(0.025f, 0.06f, 0.025f), ChalkWhite,
                    new Vector3(0f, 0f, 90f)));
        }

        private static Sprite MakeIcon()
        {
            // A chalk stick lying across the icon, with a white scribble under it.
            return ItemVisuals.Icon((x, y) =>
            {
                if (ItemVisuals.Segment(x, y, new Vector2(0.2f, 0.35f), new Vector2(0.8f, 0.65f)) < 0.07f) return ChalkWhite;
                if (Mathf.Abs(y - 0.2f - 0.05f * Mathf.Sin(x * 20f)) < 0.015f && x > 0.15f && x < 0.85f) return new Color(1f, 1f, 1f, 0.8f);
                return Color.clear;
            });
        }
    }
}
