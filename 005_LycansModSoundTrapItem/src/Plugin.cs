/*
 * A BepInEx plugin that adds a placeable decoy trap. When the plugin is enabled, the local player
 * picks a set of sounds in a book-style window. The placement goes out as a request whose handler
 * re-broadcasts it, and the broadcast handler builds the trap at the requested position. Each
 * built trap goes into the static Traps list, which Update walks every frame to expire traps,
 * pulse their light, refresh their zone sphere and schedule random decoy sounds. Removal takes the
 * same request-then-broadcast path, keyed only by position, and entering pregame clears every
 * trap.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LycansMod.SoundTrapItem
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid feeds both the BepInPlugin attribute and ModRegistry.Register, so it is the
        /// identity of the plugin.
        /// </summary>
        public const string Guid = "lycans.item.sound-trap";
        public const string Name = "Lycans Sound Trap Item";
        public const string Version = "1.0.6";
        /// <summary>
        /// Status is passed to DevMode.Guard in Awake; when the guard returns false, Awake stops
        /// before any config, item, action or rule is registered.
        /// </summary>
        public const string Status = "test";

        /// <summary>
        /// Wood and Brass tint model parts. Ember is shared by the fallback icon, the model's
        /// glowing sphere, the point light, the removal prompt and the zone sphere.
        /// </summary>
        static readonly Color Wood = new Color(0.32f, 0.18f, 0.09f);
        static readonly Color Brass = new Color(0.78f, 0.58f, 0.22f);
        static readonly Color Ember = new Color(1f, 0.55f, 0.15f);

        /// <summary>
        /// These entries are read at use time. Radius and zone visibility are re-read every frame
        /// for live traps, while arming delay and duration are fixed when a trap is added.
        /// </summary>
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<int> _seconds;
        static ConfigEntry<int> _armingSeconds;
        static ConfigEntry<float> _radius;
        static ConfigEntry<bool> _showZone;
        static ConfigEntry<float> _zoneAlpha;
        static ConfigEntry<string> _wolfSound, _hunterSound, _trapSound;

        static Sprite _icon;
        /// <summary>
        /// The icon is rendered lazily on first access and cached. If ModelIcon yields null, the
        /// fallback disc is cached instead, so the render is never retried.
        /// </summary>
        public static Sprite IconSprite
        {
            get
            {
                if (_icon != null) return _icon;
                var sprite = ItemVisuals.ModelIcon(() => BuildModel("SoundTrapIcon", 1f), 128, yaw: 35f, pitch: 22f)
                             ?? FallbackIcon();
                _icon = sprite;
                return sprite;
            }
        }

        // Fallback if the render is unavailable: a simple ember disc.
        static Sprite FallbackIcon()
        {
            // Pixels whose (x, y) lie less than 0.3 from (0.5, 0.5) become ember; all others are
            // transparent.
            return ItemVisuals.Icon((x, y) => Vector2.Distance(new Vector2(x, y), new Vector2(0.5f, 0.5f)) < 0.3f
                ? Ember : Color.clear);
        }

        static int _selection = 1; // bit flags of sounds selected for the trap
        /// <summary>
        /// SetOpen compares against this flag so cursor requests and releases stay paired.
        /// </summary>
        static bool _placementOpen;
        /// <summary>
        /// This is the player who opened the window. Confirm places the trap for them, and
        /// UpdateWindow closes the window once they die or stop being the local player.
        /// </summary>
        static PlayerController _placer;
        static Canvas _window;
        static Button _placeButton;
        static TextMeshProUGUI _hint, _info;
        static Rect _placementRect = new Rect(0f, 0f, 430f, 360f);
        /// <summary>
        /// These are bit flags that combine into a mask; for example 1 | 4 = 5 selects footsteps
        /// and the hunter's shot.
        /// </summary>
        const int Footsteps = 1, WolfTransformation = 2, HunterShot = 4, TrapTrigger = 8;
        const int InteractPriority = 72;
        const int ObjectTargetPriority = 72;

        void Awake()
        {
            Log.Use(Logger);
            // DevMode.Guard decides whether setup continues.
            if (!DevMode.Guard(this, Name, Status)) return;

            // The item availability predicate and the mod-menu toggle both read and write this
            // same entry, which defaults to off.
            _enabled = Config.Bind("Général", "Active", false,
                "Le piège sonore peut être trouvé et posé.");
            _seconds = Config.Bind("Général", "DureeSecondes", 30, "Durée des sons leurres.");
            _armingSeconds = Config.Bind("Général", "DelaiActivationSecondes", 3,
                "Temps avant que le piège commence à jouer ses sons.");
            _radius = Config.Bind("Général", "RayonMetres", 35f, "Portée des sons leurres.");
            _showZone = Config.Bind("Général", "AfficherZone", false,
                "Afficher une sphère indiquant la zone d'influence.");
            _zoneAlpha = Config.Bind("Général", "AlphaZone", 12f,
                "Opacité de la zone visible : 100 = opaque, 0 = transparent.");
            // These three keys drive both the preview buttons in the window and trap playback; the
            // footstep keys are hard-coded instead.
            _wolfSound = Config.Bind("Sons", "TransformationLoup", "WOLF_TRANSFORM",
                "Clé AudioManager du son de transformation du loup.");
            _hunterSound = Config.Bind("Sons", "TirChasseur", "GUNSHOT",
                "Clé AudioManager du tir du chasseur.");
            _trapSound = Config.Bind("Sons", "DeclenchementPiege", "TRAP",
                "Clé AudioManager du déclenchement d'un piège.");
            Translations.Add("SOUNDTRAP_UI_REMOVE", "Retirer le piège sonore", "Remove the sound trap",
                "Geräuschfalle entfernen", "Quitar la trampa sonora", "Ses tuzağını kaldır", "Rimuovi la trappola sonora");

            ModRegistry.Register(Guid, "item:sound-trap");
            // Mod menu entry: active toggle in the "items" chapter, wiki text and settings.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("items", "Un piège qui attire joueurs et monstres avec de faux bruits.")
                .Wiki("<b>Nouvel objet</b>\nPose un <b>piège sonore</b> au sol et choisis les sons à diffuser : pas, transformation du loup, tir du chasseur ou déclenchement d'un piège.\n• Un délai d'armement précède l'activation.\n• Le piège se détruit automatiquement à la fin de sa durée.\n• N'importe qui peut le <b>retirer</b> en le visant.")
                .AddInt("Durée (s)", () => _seconds.Value, v => _seconds.Value = v, 5, 120)
                .AddInt("Délai d'activation (s)", () => _armingSeconds.Value, v => _armingSeconds.Value = v, 0, 30)
                .AddFloat("Rayon (m)", () => _radius.Value, v => _radius.Value = v, 5f, 80f)
                .AddBool("Afficher la zone", () => _showZone.Value, v => _showZone.Value = v)
                .AddFloat("Alpha de la zone (%)", () => _zoneAlpha.Value, v => _zoneAlpha.Value = v, 0f, 100f);
            ModConfigPanel.EnsureInstalled();

            // Custom item definition, available only while enabled.
            CustomItems.Define("SoundTrapItem", typeof(SoundTrapItem), () => BuildModel("SoundTrap", 1f), 1f,
                () => _enabled.Value);
            // The icon getter is passed as a delegate, so the sprite is built on first use rather
            // than during Awake.
            CustomItems.DefineInfo("SoundTrapItem", () => IconSprite, "Piège sonore", "Sound trap");

            // Placement : the opener asks the server, which broadcasts the trap to everyone (synced).
            ActionRequests.Register(PlaceRequestAction, (p, sounds, at) => ActionRequests.Broadcast(PlaceAction, p, sounds, at));
            // Every receiver builds the trap at the exact broadcast position, but the model's yaw
            // is randomized locally by Add.
            ActionRequests.Register(PlaceAction, (p, sounds, at) => Add(at, sounds));

            // Removal: anyone aiming at the trap can remove it; the removal is broadcast to everyone.
            ActionRequests.Register(RemoveAction, (p, _, at) => ActionRequests.Broadcast(RemovedAction, p, 0, at));
            // Remove(at) drops every trap within 0.4 m of the position, so two traps placed that
            // close are removed together.
            ActionRequests.Register(RemovedAction, (p, _, at) => Remove(at));
            // Entering pregame destroys all traps so none carry into the next round; 130 is the
            // ordering value given to the rule.
            GameStateRules.AfterEnter(GameState.EGameState.Pregame, 130, Name, _ => Clear());
            // The prompt appears only when the target or one of its parents has SoundTrapTag, the
            // player is within Reach and the local state is Play. Returning true claims the
            // target.
            ObjectTargetRules.Offer(ObjectTargetPriority, Name, ctx =>
            {
                if (ctx.Target == null || ctx.Target.GetComponentInParent<SoundTrapTag>() == null
                    || ctx.Distance > Reach || GameManager.LocalGameState != GameState.EGameState.Play) return false;
                GameManager.Instance.gameUI.UpdateInteraction("SOUNDTRAP_UI_REMOVE", Ember);
                return true;
            });
            // Handled is set before the ShouldSendFrom check, so the interaction counts as handled
            // even when no request is sent from this side. trap.At is the position Add stored,
            // which matches what Remove(at) compares against.
            InteractRules.Before(InteractPriority, Name, ctx =>
            {
                var trap = ctx.Target != null ? ctx.Target.GetComponentInParent<SoundTrapTag>() : null;
                if (trap == null || GameManager.State.Current != GameState.EGameState.Play) return;
                ctx.Handled = true;
                if (ActionRequests.ShouldSendFrom(ctx.Player)) ActionRequests.Request(RemoveAction, ctx.Player, 0, trap.At);
            });

            // The admin command skips the window and places a footsteps-only trap in front of the
            // local player, still through the request path.
            AdminCommands.Register("Objets", "Poser un piège sonore", () =>
            {
                if (PlayerController.Local != null) Place(PlayerController.Local, Footsteps);
            });

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        // Reach of the removal prompt.
        const float Reach = 2.5f;

        // A snare : wooden base, two jaws ready to close, a burning ember (lit part) at the center.
        static GameObject BuildModel(string name, float scale)
        {
            // S scales positions and sizes by the same factor, so the placed trap (scale 1.6) is
            // 60% larger than the icon model (scale 1).
            Vector3 S(float x, float y, float z) => new Vector3(x, y, z) * scale;
            return ItemVisuals.Build(name,
                new ItemVisuals.Part(PrimitiveType.Cube, S(0f, 0.045f, 0f), S(0.20f, 0.09f, 0.14f), Wood),
                new ItemVisuals.Part(PrimitiveType.Cube, S(0f, 0.093f, 0f), S(0.21f, 0.012f, 0.15f), new Color(0.22f, 0.12f, 0.06f)),
                // jaws : open
                new ItemVisuals.Part(PrimitiveType.Cylinder, S(0.04f, 0.130f, 0f), S(0.030f, 0.040f, 0.030f), Brass),
                new ItemVisuals.Part(PrimitiveType.Cylinder, S(0.07f, 0.180f, 0f), S(0.08f, 0.012f, 0.08f), Brass,
                    new Vector3(0f, 0f, -35f)),
                // burning ember center
                new ItemVisuals.Part(PrimitiveType.Sphere, S(0.07f, 0.180f, 0f), S(0.05f, 0.05f, 0.05f),
                    new Color(0.10f, 0.06f, 0.03f), glow: new Color(Ember.r, Ember.g, Ember.b, 1.5f)),
                new ItemVisuals.Part(PrimitiveType.Cylinder, S(-0.11f, 0.06f, 0f), S(0.012f, 0.03f, 0.012f), Brass,
                    new Vector3(0f, 0f, 90f)),
                new ItemVisuals.Part(PrimitiveType.Cube, S(-0.135f, 0.085f, 0f), S(0.012f, 0.05f, 0.012f), Brass));
        }

        /// <summary>
        /// The window opens only for the local player and only when it is closed. The selection
        /// resets to footsteps on every opening.
        /// </summary>
        internal static void OpenPlacement(PlayerController p)
        {
            if (p == null || p != PlayerController.Local || _placementOpen) return;
            _placer = p;
            _selection = Footsteps;
            SetOpen(true);
        }

        /// <summary>
        /// Because repeated opens or closes return early here, CursorControl is requested once per
        /// opening and released once per closing.
        /// </summary>
        static void SetOpen(bool open)
        {
            if (open == _placementOpen) return;
            _placementOpen = open;
            if (open) CursorControl.Request();
            else CursorControl.Release();
            ShowWindow(open);
        }
        /// <summary>
        /// Disabling the component closes the window and releases the cursor if the window was
        /// open.
        /// </summary>
        void OnDisable() => SetOpen(false);

        /// <summary>
        /// A new array is built on each access so Clip reflects current config values. The preview
        /// buttons keep the keys that were read when the window was built.
        /// </summary>
        static SoundChoice[] Choices => new[]
        {
            new SoundChoice { Bit = Footsteps, Fr = "Bruits de pas", En = "Footsteps", Clip = "FOOTSTEP_STONE_1" },
            new SoundChoice { Bit = WolfTransformation, Fr = "Transformation du loup", En = "Wolf transformation", Clip = _wolfSound.Value },
            new SoundChoice { Bit = HunterShot, Fr = "Tir du chasseur", En = "Hunter's shot", Clip = _hunterSound.Value },
            new SoundChoice { Bit = TrapTrigger, Fr = "Piège qui se déclenche", En = "Trap going off", Clip = _trapSound.Value }
        };

        /// <summary>
        /// The window is built lazily on first open, then hidden rather than destroyed on close.
        /// RefreshWindow syncs it to the current selection each time it reopens.
        /// </summary>
        static void ShowWindow(bool open)
        {
            if (open && _window == null) BuildWindow();
            if (_window == null) return;
            if (open) RefreshWindow();
            _window.gameObject.SetActive(open);
        }

        /// <summary>
        /// Tiles is cleared first so it holds exactly the four tiles of this window for
        /// RefreshWindow to repaint.
        /// </summary>
        static void BuildWindow()
        {
            _window = BookUi.Overlay("LycansSoundTrapWindow", 5100);
            var root = _window.transform;
            // A full-screen night backdrop sits behind the centred book.
            BookUi.FillParent(BookUi.Panel(root, "Night", BookUi.Night, 0f, true).rectTransform, 0f, 0f, 0f, 0f);

            var book = BookUi.Panel(root, "Leather", BookUi.Leather, 24f, false);
            BookUi.Centered(book.rectTransform, 780f, 600f);
            var page = BookUi.Panel(book.transform, "Page", BookUi.Page, 18f, false);
            BookUi.FillParent(page.rectTransform, 12f, 12f, 12f, 12f);
            // The vertical layout stacks the children created below in their creation order.
            BookUi.Vertical(page.gameObject, 10f, new RectOffset(46, 46, 34, 30));

            var kicker = BookUi.Text(page.transform, Translations.Text("OBJET · PIÈGE SONORE", "ITEM · SOUND TRAP"), 14f,
                BookUi.Red, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            kicker.characterSpacing = 8f;
            BookUi.Text(page.transform, Translations.Text("Piège sonore", "Sound trap"), 38f, BookUi.Ink,
                FontStyles.Bold, TextAlignmentOptions.TopLeft);
            var rule = BookUi.Rect(page.transform, "Rule").gameObject;
            BookUi.Horizontal(rule, 0f, TextAnchor.MiddleLeft);
            BookUi.Size(rule.GetComponent<RectTransform>(), height: 2f);
            BookUi.Size(BookUi.Panel(rule.transform, "Gold", BookUi.Gold, 0f, false), width: 140f, height: 2f);
            BookUi.Text(page.transform, Translations.Text(
                "Choisis les sons que le piège fera entendre pour tromper les autres. ▶ pour écouter.",
                "Pick the sounds the trap will play to fool the others. ▶ to listen."),
                18f, BookUi.InkSoft, FontStyles.Italic, TextAlignmentOptions.TopLeft);

            var grid = BookUi.Rect(page.transform, "Sounds").gameObject;
            var gridLayout = grid.AddComponent<GridLayoutGroup>();
            gridLayout.cellSize = new Vector2(334f, 78f);
            gridLayout.spacing = new Vector2(16f, 14f);
            gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gridLayout.constraintCount = 2;
            // The cells are 334×78 in two columns, so four choices form two rows: 2×78 + 14
            // spacing = 170, which matches this height.
            BookUi.Size(grid.GetComponent<RectTransform>(), height: 170f);
            Tiles.Clear();
            foreach (var choice in Choices)
            {
                var tile = new TileView { Bit = choice.Bit, Name = Translations.Text(choice.Fr, choice.En) };
                tile.Back = BookUi.Panel(grid.transform, "Tile", BookUi.Row, 14f, true);
                var tileButton = tile.Back.gameObject.AddComponent<UnityEngine.UI.Button>();
                tileButton.targetGraphic = tile.Back;
                // XOR toggles the tile's bit. With a selection of 1, clicking footsteps gives 0
                // and clicking the hunter's shot gives 5. Each foreach iteration captures its own
                // choice.
                tileButton.onClick.AddListener(() => { _selection ^= choice.Bit; RefreshWindow(); });
                tile.Label = BookUi.Text(tile.Back.transform, tile.Name, 20f, BookUi.Ink, FontStyles.Bold,
                    TextAlignmentOptions.MidlineLeft);
                // The 70 px right inset leaves room for the 46 px listen button, which sits 14 px
                // from the tile's edge.
                BookUi.FillParent(tile.Label.rectTransform, 20f, 70f, 4f, 4f);
                // Listen to the sound before choosing it.
                var listen = BookUi.Button(tile.Back.transform, "▶", BookUi.Leather, BookUi.PaperLight, 18f,
                    () => AudioManager.Play(choice.Clip, AudioManager.MixerTarget.SFX, 0.8f), 22f);
                // Setting the pivot and both anchors to the right-middle point pins the square
                // button vertically centred against the tile's right edge.
                var listenRect = (RectTransform)listen.transform;
                listenRect.pivot = listenRect.anchorMin = listenRect.anchorMax = new Vector2(1f, 0.5f);
                listenRect.sizeDelta = new Vector2(46f, 46f);
                listenRect.anchoredPosition = new Vector2(-14f, 0f);
                Tiles.Add(tile);
            }

            _info = BookUi.Text(page.transform, "", 15f, BookUi.InkSoft, FontStyles.Italic, TextAlignmentOptions.Center);
            // The hint stays visible only while nothing is selected; RefreshWindow toggles it.
            _hint = BookUi.Text(page.transform, Translations.Text("Choisis au moins un son.",
                "Pick at least one sound."), 15f, BookUi.Red, FontStyles.Bold, TextAlignmentOptions.Center);

            var flex = BookUi.Rect(page.transform, "Flex");
            // This flexible spacer takes the leftover height, pushing the button row to the bottom
            // of the page.
            flex.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;

            var buttons = BookUi.Rect(page.transform, "Buttons").gameObject;
            BookUi.Horizontal(buttons, 16f, TextAnchor.MiddleCenter);
            BookUi.Size(buttons.GetComponent<RectTransform>(), height: 48f);
            BookUi.Size(BookUi.Button(buttons.transform, Translations.Text("Annuler (Échap)", "Cancel (Esc)"),
                BookUi.LeatherDark, BookUi.PaperLight, 18f, () => SetOpen(false), 12f), 46f, 230f);
            // Confirm is also what the Enter keys trigger in UpdateWindow.
            _placeButton = BookUi.Button(buttons.transform, Translations.Text("Poser le piège", "Place the trap"),
                BookUi.Red, BookUi.PaperLight, 19f, Confirm, 12f);
            BookUi.Size(_placeButton, 46f, 260f);
        }

        /// <summary>
        /// Selected tiles get a gold background, a light label and a check-mark prefix. With arming
        /// 3, duration 30 and radius 35, the info reads "Arms after 3 s · plays for 30 s · range 35
        /// m". These are raw config values, whereas Add clamps them.
        /// </summary>
        static void RefreshWindow()
        {
            foreach (var tile in Tiles)
            {
                bool on = (_selection & tile.Bit) != 0;
                tile.Back.color = on ? BookUi.Gold : BookUi.Row;
                tile.Label.color = on ? BookUi.PaperLight : BookUi.Ink;
                tile.Label.text = (on ? "✓  " : "") + tile.Name;
            }
            if (_info != null)
                _info.text = Translations.Text("S'arme après ", "Arms after ") + _armingSeconds.Value + " s · "
                             + Translations.Text("joue pendant ", "plays for ") + _seconds.Value + " s · "
                             + Translations.Text("portée ", "range ") + Mathf.RoundToInt(_radius.Value) + " m";
            if (_hint != null) _hint.gameObject.SetActive(_selection == 0);
            // The button is disabled on an empty selection; Confirm checks again because Enter
            // bypasses the button.
            if (_placeButton != null) _placeButton.interactable = _selection != 0;
        }

        /// <summary>
        /// Update calls this every frame. It closes the window on a missing, non-local or dead
        /// placer, on leaving Play, or on Esc; otherwise Enter or keypad Enter confirms.
        /// </summary>
        static void UpdateWindow()
        {
            if (!_placementOpen) return;
            if (_placer == null || _placer != PlayerController.Local || _placer.IsDead
                || GameManager.LocalGameState != GameState.EGameState.Play
                || Input.GetKeyDown(KeyCode.Escape)) { SetOpen(false); return; }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Confirm();
        }

        static void Confirm()
        {
            // With an empty selection or no placer, nothing happens and the window stays open.
            if (_selection == 0 || _placer == null) return;
            Place(_placer, _selection);
            SetOpen(false);
        }

        // The placement is requested by the opener; PlaceAction broadcasts it so that everyone
        // (including the clients) hears and sees the trap, with the chosen sounds.
        const string PlaceRequestAction = "soundtrap.place.request";
        const string PlaceAction = "soundtrap.place";
        const string RemoveAction = "soundtrap.remove";
        const string RemovedAction = "soundtrap.removed";

        // Slightly ahead of the player, snapped to the ground.
        static void Place(PlayerController p, int sounds)
        {
            // The point starts 0.7 m ahead at the player's height. The ray starts 1 m above it and
            // reaches 3 m down, so it finds ground up to 2 m below, ignoring triggers on all
            // layers. On a miss the unsnapped point is used.
            var at = p.transform.position + p.transform.forward * 0.7f;
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out var hit, 3f, ~0, QueryTriggerInteraction.Ignore))
                at = hit.point;
            // The chosen sound mask travels as the request's integer payload.
            ActionRequests.Request(PlaceRequestAction, p, sounds, at);
        }

        static void Add(Vector3 at, int sounds)
        {
            // Placed traps use scale 1.6 with a random yaw. The tag stores At so interactions can
            // send back the exact key Remove(at) matches.
            var go = BuildModel("SoundTrapPlaced", 1.6f);
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            go.SetActive(true);
            ItemVisuals.MakeTargetable(go, 0.35f);
            go.AddComponent<SoundTrapTag>().At = at;

            // Glow of the embers, to be seen even in the dark.
            var glow = new GameObject("Glow").AddComponent<UnityEngine.Light>();
            glow.transform.SetParent(go.transform, false);
            glow.transform.localPosition = Vector3.up * 0.35f;
            glow.type = LightType.Point;
            glow.color = Ember;
            glow.range = 2.2f;
            glow.intensity = 0.8f;
            var zone = BuildZone(at, _radius.Value, Ember);

            // Arming is clamped to 0–30 s and duration to 5–120 s, and the duration counts from
            // arming. For example, arming 3 and duration 30 placed at t=100 give ArmedAt 103 and
            // Until 133, with the first sound due at 103.
            float armedAt = Time.time + Mathf.Clamp(_armingSeconds.Value, 0, 30);
            Traps.Add(new Trap { At = at, ArmedAt = armedAt, Until = armedAt + Mathf.Clamp(_seconds.Value, 5, 120),
                Next = armedAt, Sounds = sounds, Go = go, Light = glow, Zone = zone });
            Log.Info("[SoundTrap] Piège posé à " + at + " ; armement dans " + (armedAt - Time.time).ToString("0")
                     + " s ; sons=" + sounds + ".");
        }

        static GameObject BuildZone(Vector3 at, float radius, Color color)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removing the collider means the sphere neither blocks movement nor catches raycasts.
            GameObject.Destroy(go.GetComponent<UnityEngine.Collider>());
            go.name = "SoundTrapInfluenceZone";
            go.transform.position = at;
            // A primitive sphere is 1 unit across, so the scale is the diameter; a radius of 35
            // gives 70.
            go.transform.localScale = Vector3.one * (radius * 2f);
            // Each zone gets its own material, which Remove destroys along with the sphere.
            go.GetComponent<Renderer>().sharedMaterial = ZoneMaterial(color);
            // The zone is shown only when the option is on and alpha is above 0; Update
            // re-evaluates this every frame.
            go.SetActive(_showZone.Value && _zoneAlpha.Value > 0f);
            return go;
        }

        static Material ZoneMaterial(Color color)
        {
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit")
                                        ?? Shader.Find("Sprites/Default"));
            material.SetFloat("_Surface", 1f); // URP transparent
            material.SetFloat("_Blend", 0f);
            material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // The material is alpha-blended with no depth write and no culling, so the sphere is
            // visible from inside and does not hide what lies within it.
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_Cull", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            SetZoneColor(material, color);
            return material;
        }

        static void SetZoneColor(Material material, Color color)
        {
            // The config is a percentage, so 12 becomes alpha 0.12, clamped to the 0–1 range.
            var visible = new Color(color.r, color.g, color.b, Mathf.Clamp01(_zoneAlpha.Value / 100f));
            // The colour is set on whichever colour property the chosen shader exposes.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", visible);
            if (material.HasProperty("_Color")) material.SetColor("_Color", visible);
        }

        void Update()
        {
            UpdateWindow();
            // The loop runs backwards because Remove(t) deletes from Traps while iterating.
            for (int i = Traps.Count - 1; i >= 0; i--)
            {
                var t = Traps[i];
                if (Time.time > t.Until) { Remove(t); continue; }
                if (t.Light != null)
                    t.Light.intensity = Time.time < t.ArmedAt ? 0.18f : 0.55f + 0.35f * Mathf.Sin(Time.time * 3f);
                if (t.Zone != null)
                {
                    t.Zone.SetActive(_showZone.Value && _zoneAlpha.Value > 0f);
                    var renderer = t.Zone.GetComponent<Renderer>();
                    // Colour is re-applied every frame so alpha changes from the menu reach
                    // existing zones.
                    if (renderer != null && renderer.sharedMaterial != null) SetZoneColor(renderer.sharedMaterial, Ember);
                }
                if (Time.time < t.ArmedAt) continue;
                if (Time.time < t.Next) continue;
                // The next emission comes 2.8–5.5 s later, so a 30 s trap plays roughly six to
                // eleven sounds.
                t.Next = Time.time + UnityEngine.Random.Range(2.8f, 5.5f);

                // ONE selected sound per emission (footsteps, transformation of the wolf, hunter's shot,
                // or trap going off), at the trap's position.
                SoundFieldHooks.EmitNoise(t.At, _radius.Value, Time.time + 1f);
                PlaySelected(t);
            }
        }

        /// <summary>
        /// One set bit is picked uniformly: selected runs 0..count−1, and each set bit decrements
        /// it until one branch sees zero. For mask 5 with selected 1, footsteps turns 1 into 0, the
        /// unset wolf bit short-circuits and skips the decrement, and the hunter's shot plays. The
        /// last branch needs no counter because reaching it leaves only that option. With a mask of
        /// 0, nothing plays.
        /// </summary>
        static void PlaySelected(Trap trap)
        {
            int selected = UnityEngine.Random.Range(0, CountBits(trap.Sounds));
            int mask = trap.Sounds;
            if ((mask & Footsteps) != 0 && selected-- == 0)
            {
                // Footsteps pick between two stone keys, using the first 65% of the time.
                AudioManager.PlayPosition(UnityEngine.Random.value < 0.65f ? "FOOTSTEP_STONE_1" : "FOOTSTEP_STONE_2",
                    trap.At, AudioManager.MixerTarget.SFX, _radius.Value, 0.65f);
                return;
            }
            if ((mask & WolfTransformation) != 0 && selected-- == 0)
            {
                AudioManager.PlayPosition(_wolfSound.Value, trap.At, AudioManager.MixerTarget.SFX, _radius.Value, 0.8f);
                return;
            }
            if ((mask & HunterShot) != 0 && selected-- == 0)
            {
                AudioManager.PlayPosition(_hunterSound.Value, trap.At, AudioManager.MixerTarget.SFX, _radius.Value, 0.8f);
                return;
            }
            if ((mask & TrapTrigger) != 0)
                AudioManager.PlayPosition(_trapSound.Value, trap.At, AudioManager.MixerTarget.SFX, _radius.Value, 0.8f);
        }

        static int CountBits(int value)
        {
            int count = 0;
            // Each pass clears the lowest set bit: 5 (101) becomes 4 (100), then 0, giving 2.
            for (; value != 0; value &= value - 1) count++;
            return count;
        }

        static void Remove(Vector3 at)
        {
            // The loop runs backwards because Remove(Trap) deletes from Traps.
            for (int i = Traps.Count - 1; i >= 0; i--)
                if (Vector3.Distance(Traps[i].At, at) < 0.4f) Remove(Traps[i]);
        }
        /// <summary>
        /// Materials of all renderers, inactive ones included, are destroyed before the objects.
        /// The light is a child of Go, so it goes with it.
        /// </summary>
        static void Remove(Trap t)
        {
            if (t.Go != null)
            {
                foreach (var r in t.Go.GetComponentsInChildren<Renderer>(true))
                    if (r.sharedMaterial != null) GameObject.Destroy(r.sharedMaterial);
                GameObject.Destroy(t.Go);
            }
            if (t.Zone != null)
            {
                var renderer = t.Zone.GetComponent<Renderer>();
                if (renderer != null && renderer.sharedMaterial != null) GameObject.Destroy(renderer.sharedMaterial);
                GameObject.Destroy(t.Zone);
            }
            Traps.Remove(t);
        }
        /// <summary>
        /// ToArray takes a copy because Remove modifies Traps while it is enumerated.
        /// </summary>
        static void Clear() { foreach (var t in Traps.ToArray()) Remove(t); }

        /// <summary>
        /// One placed trap. At is both its position and its removal key; ArmedAt, Until and Next
        /// are Time.time values for arming, expiry and the next emission; Sounds is the bit mask.
        /// </summary>
        sealed class Trap
        {
            public Vector3 At;
            public float ArmedAt;
            public float Until;
            public float Next;
            public int Sounds;
            public GameObject Go;
            public UnityEngine.Light Light;
            public GameObject Zone;
        }
        sealed class SoundChoice { public int Bit; public string Fr, En, Clip; }
        sealed class TileView { public int Bit; public string Name; public Image Back; public TextMeshProUGUI Label; }
        /// <summary>
        /// This is the local list of built traps that Update, Remove and Clear share.
        /// </summary>
        static readonly List<Trap> Traps = new List<Trap>();
        static readonly List<TileView> Tiles = new List<TileView>();
    }
}
