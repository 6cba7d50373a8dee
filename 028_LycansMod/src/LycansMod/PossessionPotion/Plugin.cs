/*
 * Runs a potion that gives the drinker's movement to another living player. Awake binds the
 * config, defines the effect, and registers the networked PossessionState. It also registers an
 * action that relays a guide's stick input to the host, and a movement rule that swaps a possessed
 * player's direction for the relayed input. Each frame, Update lets the state authority pair
 * possessed players with guides through HostAssign, and lets a local guide send its input,
 * throttled unless it changes noticeably. OnGUI then draws either the possessed overlay or the
 * guide's hint. All of them read the same PossessionState found on the network carrier.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using Managers;
using UnityEngine;

namespace LycansMod.PossessionPotion
{
    /// <summary>
    /// Potion « Possession ». Le buveur est possédé : un autre joueur vivant,
    /// tiré au sort, guide ses déplacements avec ses propres touches.
    /// Le buveur ne sait pas qui le possède ; le possesseur le sait.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.potion.possession";
        public const string Name = "Lycans Potion Possession";
        public const string Version = "1.0.1";
        public const string Status = "test";

        private const int MovementPriority = 205;
        /// <summary>
        /// The ActionRequests.Register handler and the Request call in Update must use this same
        /// key, or inputs are never received.
        /// </summary>
        private const string InputAction = "possession.input";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _duration;

        /// <summary>
        /// Looked up on each access rather than cached, so it is null until the carrier exists;
        /// every caller checks for null before use.
        /// </summary>
        private static PossessionState State =>
            ModNetworkHub.Carrier?.GetComponent<PossessionState>();

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard refuses, nothing below is bound or registered and the config entries
            // stay null.
            if (!DevMode.Guard(this, Name, Status))
            {
                return;
            }

            _enabled = Config.Bind("Général", "Active", true,
                "Activé par défaut (période d'Halloween).");
            // Default of 15 seconds; the panel below limits edits to 3 through 60.
            _duration = Config.Bind("Général", "DureeSecondes", 15,
                "");
            Translations.Add("DUCK_EFFECT_POSSESSION", "Possession", "Possession",
                "Besessenheit", "Posesión", "Ele geçirilme", "Possessione");

            ModRegistry.Register(Guid, "potion:possession");
            ModConfigRegistry
                .RegisterMod(
                    Name,
                    () => _enabled.Value,
                    value => _enabled.Value = value)
                .Chapter("potions", "Le buveur est possédé : un autre joueur guide ses pas.")
                .Wiki(
                    "<b>Potion</b> · négative · pack <b>Halloween</b>\n" +
                    "Le buveur est <b>possédé</b> : il ne choisit plus où il va. Un " +
                    "<b>autre joueur</b>, tiré au sort, le guide avec <b>ses propres " +
                    "touches de déplacement</b> (sans arrêter de bouger lui-même).\n" +
                    "• Le buveur ne sait pas <b>qui</b> le possède ; le possesseur le sait.\n" +
                    "• Le buveur garde sa caméra, ses actions et ses objets.")
                .AddInt("Durée (s)", () => _duration.Value,
                    value => _duration.Value = value, 3, 60);
            ModConfigPanel.EnsureInstalled();

            ModNetworkHub.Register<PossessionState>();
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            // Both values are passed as lambdas, so they are read when evaluated rather than now,
            // and panel edits take effect.
            CustomEffects.Define(
                nameof(PossessionEffect), typeof(PossessionEffect),
                () => _enabled.Value, () => _duration.Value);

            ActionRequests.Register(
                InputAction,
                (controller, action, input) =>
                {
                    PossessionState state = State;
                    // Only the state authority writes the shared input; requests reaching any
                    // other peer are ignored here.
                    if (state == null || state.Object == null ||
                        !state.Object.HasStateAuthority || controller == null)
                    {
                        return;
                    }
                    // The requester must be a guide: Victim returns the player it guides, or -1,
                    // and then the request is dropped.
                    int victim = state.Victim(controller.Index);
                    if (victim >= 0)
                    {
                        // Clamping keeps the relayed input within unit length; for example (1, 1)
                        // becomes about (0.707, 0.707). Any z component is discarded.
                        state.SetInput(
                            victim,
                            Vector2.ClampMagnitude(new Vector2(input.x, input.y), 1f));
                    }
                });

            // L'input du possesseur remplace la direction choisie par le buveur.
            MovementRules.Before(MovementPriority, Name, ctx =>
            {
                PossessionState state = State;
                // Players with no guide (Controller returns -1), players who cannot move, and
                // climbers keep their own direction.
                if (state == null || state.Object == null || !state.Object.IsValid ||
                    ctx.Player == null || state.Controller(ctx.Player.Index) < 0 ||
                    !ctx.Player.IsCanMove() || ctx.Player.IsClimbing)
                {
                    return;
                }
                // This is the last value the host stored; it was zeroed when the guide was
                // assigned, so a new victim stands still until the first send arrives.
                Vector2 input = state.Input(ctx.Player.Index);
                ctx.X = input.x;
                ctx.Y = input.y;
            });

            Logger.LogInfo(string.Format("{0} {1} chargé (actif={2}).", Name, Version, _enabled.Value));
        }

        /// <summary>
        /// Last input sent, the time after which a send is forced, and last frame's possessed flag,
        /// used to detect the start of a possession.
        /// </summary>
        private Vector2 _sent;
        private float _nextSend;
        private bool _wasPossessed;

        /// <summary>
        /// L'hôte attribue les possessions aux joueurs possédés et purge
        /// celles de qui ne l'est plus. Le possesseur local envoie ses
        /// touches de déplacement.
        /// </summary>
        private void Update()
        {
            PossessionState state = State;
            if (state == null || state.Object == null || !state.Object.IsValid)
            {
                return;
            }
            if (state.Object.HasStateAuthority)
            {
                // Runs on every frame on the authority, so assignments follow effects as they
                // spawn and expire.
                HostAssign(state);
            }

            PlayerController local = PlayerController.Local;
            if (local == null || local.Object == null || !local.Object.IsValid)
            {
                return;
            }
            // The local player is a guide when some slot names it as controller.
            if (state.Victim(local.Index) >= 0 && InputManager.Instance != null)
            {
                Vector2 input = InputManager.Instance.MoveInput;
                // A send happens when 0.066 s have passed, or when the input moved by more than
                // 0.2 (0.04 squared). For example, going from (0, 0) to (0.3, 0) gives 0.09 and
                // sends at once.
                if (Time.time >= _nextSend || (input - _sent).sqrMagnitude > 0.04f)
                {
                    _nextSend = Time.time + 0.066f;
                    _sent = input;
                    ActionRequests.Request(
                        InputAction, local, 0, new Vector3(input.x, input.y, 0f));
                }
            }

            // Comparing with the previous frame makes the sound play only when possession begins,
            // not on every frame of it.
            bool possessed = state.Controller(local.Index) >= 0 && !local.IsDead;
            if (possessed && !_wasPossessed)
            {
                AudioManager.Play("POSSESS_START", AudioManager.MixerTarget.SFX, 0.9f);
            }
            _wasPossessed = possessed;
        }

        /// <summary>
        /// Rebuilds assignments from the live PossessionEffect instances. Slots whose player no
        /// longer has a valid effect are cleared; slots with a living guide are kept; any other
        /// held slot gets a random new guide.
        /// </summary>
        private static void HostAssign(PossessionState s)
        {
            // Indexes of living players targeted by a valid effect; several potions on one player
            // collapse into one entry.
            var held = new HashSet<int>();
            foreach (PossessionEffect effect in CustomEffect.LiveInstances<PossessionEffect>())
            {
                PlayerController player = effect != null && effect.Object != null &&
                    effect.Object.IsValid
                    ? PlayerRegistry.GetPlayer(effect.EffectPlayer)
                    : null;
                if (player != null && !player.IsDead)
                {
                    held.Add(player.Index);
                }
            }
            for (int i = 0; i < PossessionState.MaxPlayers; i++)
            {
                int controller = s.Controller(i);
                PlayerController current = controller >= 0
                    ? PlayerLookup.ByIndex(controller) : null;
                if (!held.Contains(i))
                {
                    // Writes only when a guide was set, so unaffected slots are not rewritten
                    // every frame.
                    if (controller >= 0)
                    {
                        s.SetController(i, -1);
                        s.SetInput(i, Vector2.zero);
                    }
                    continue;
                }
                // A living existing guide is kept, which makes an assignment last across frames
                // instead of being redrawn.
                if (controller >= 0 && current != null && !current.IsDead)
                {
                    continue;
                }
                List<PlayerController> candidates = new List<PlayerController>();
                PlayerRegistry.ForEach(p =>
                {
                    // Excludes the victim itself and anyone already guiding, so new assignments
                    // never give one guide two victims. A possessed player can still be chosen as
                    // a guide.
                    if (p != null && !p.IsDead && p.Index != i && s.Victim(p.Index) < 0)
                    {
                        candidates.Add(p);
                    }
                });
                // With no candidate, for example when only the victim is alive, the slot stays
                // unassigned and is retried next frame.
                if (candidates.Count == 0)
                {
                    continue;
                }
                PlayerController guide = candidates[Random.Range(0, candidates.Count)];
                s.SetController(i, guide.Index);
                // Clears input left by a previous guide, so the new victim does not keep moving in
                // that guide's direction.
                s.SetInput(i, Vector2.zero);
                // The ?. avoids a throw when no player has this index; the victim's name then
                // shows as empty.
                Log.Info("[Possession] " + PlayerLookup.ByIndex(i)?.PlayerData.Username + " est possédé par " + guide.PlayerData.Username + ".");
            }
        }

        /// <summary>
        /// Built lazily inside OnGUI because Unity only allows access to GUI.skin during GUI calls.
        /// </summary>
        private GUIStyle _big;
        private GUIStyle _small;

        private void OnGUI()
        {
            PossessionState state = State;
            PlayerController local = PlayerController.Local;
            // Nothing is drawn for dead players or outside the Play state.
            if (state == null || state.Object == null || !state.Object.IsValid ||
                local == null || local.IsDead ||
                GameManager.LocalGameState != GameState.EGameState.Play)
            {
                return;
            }
            if (_big == null)
            {
                // Font sizes scale with screen height; at 1080 pixels the big style is 49 and the
                // small style is 22.
                _big = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.RoundToInt(Screen.height / 22f),
                    fontStyle = FontStyle.Bold,
                    richText = true
                };
                _small = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.RoundToInt(Screen.height / 50f),
                    richText = true
                };
            }

            float w = Screen.width;
            float h = Screen.height;
            // A controller of 0 or more means the local player is possessed; a victim of 0 or more
            // means it is a guide.
            int controller = state.Controller(local.Index);
            int victim = state.Victim(local.Index);
            if (controller >= 0)
            {
                // Alpha swings between 0.05 and 0.25 at 3 radians per second, giving a slow purple
                // pulse over the whole screen.
                float pulse = 0.15f + 0.1f * Mathf.Sin(Time.time * 3f);
                GUI.color = new Color(0.25f, 0f, 0.35f, pulse);
                GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture);
                Shadowed(new Rect(0f, h * 0.18f, w, h * 0.08f),
                    Translations.Text(
                        "POSSÉDÉ", "POSSESSED"),
                    _big, new Color(0.8f, 0.45f, 1f));
                Shadowed(new Rect(0f, h * 0.25f, w, h * 0.05f),
                    Translations.Text("Quelqu'un d'autre guide tes pas…", "Someone else guides your steps…"),
                    _small, Color.white);
                // A player who is both possessed and a guide sees only the possessed overlay.
                return;
            }
            PlayerController possessed = victim >= 0
                ? PlayerLookup.ByIndex(victim) : null;
            if (possessed != null && !possessed.IsDead)
            {
                // Shows the victim's name and the distance to it, rounded to whole metres, in the
                // current language.
                Shadowed(
                    new Rect(0f, h * 0.80f, w, h * 0.05f),
                    Translations.Text("Tu possèdes <b><color=#c98bff>" + possessed.PlayerData.Username +
                    "</color></b> (" +
                    Mathf.RoundToInt((local.transform.position - possessed.transform.position).magnitude) +
                    " m) : tes déplacements guident aussi les siens","You possess <b><color=#c98bff>" + possessed.PlayerData.Username +
                    "</color></b> (" +
                    Mathf.RoundToInt((local.transform.position - possessed.transform.position).magnitude) +
                    " m): your movement also steers theirs"),
                    _small, Color.white);
            }
        }

        /// <summary>
        /// Texte ombré : l'ombre est dessinée sans les balises de couleur.
        /// </summary>
        private static void Shadowed(Rect r, string text, GUIStyle style, Color color)
        {
            // Draws a black copy 2 pixels down and right, then the coloured text on top. Stripping
            // the color tags keeps the shadow black while tags such as bold still apply.
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height),
                System.Text.RegularExpressions.Regex.Replace(text, "<color=[^>]+>|</color>", ""), style);
            GUI.color = color;
            GUI.Label(r, text, style);
            // Resets the tint so later GUI drawing is not coloured.
            GUI.color = Color.white;
        }
    }
}
