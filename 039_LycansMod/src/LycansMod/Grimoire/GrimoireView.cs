/*
 * Draws a book-shaped overlay for browsing and changing mod settings, presets, the mods' key
 * bindings, the local player's appearance, and a council of proposals. Create builds the canvas
 * and the book's skeleton once, then hides it. Show opens it on a chosen chapter, and ShowChapter,
 * ShowAppearance and ShowKeys set which page is current before RebuildLeft and RebuildRight clear
 * both pages and draw them again. Page builders register closures in _refreshers, which Refresh
 * runs again so rows reread live values without being rebuilt; Update throttles this and rebuilds
 * the right page when read-only mode or the council changes. Edits go through Change: the host
 * writes values at once, while other players collect a draft that SendDraft submits as proposals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LycansMods.Shared;

namespace LycansMod.Grimoire
{
    /// <summary>
    /// A MonoBehaviour on the canvas root that Create builds. All of its state belongs to the
    /// instance, except LastChapter, the key list and the constants.
    /// </summary>
    internal sealed class GrimoireView : MonoBehaviour
    {
        /// <summary>
        /// Filled once in Build, in the same order as Chapter.All, so a chapter index also indexes
        /// the tab images; ShowChapter and Update rely on this.
        /// </summary>
        private readonly List<Image> _tabImages = new List<Image>();
        /// <summary>
        /// Parallel to _tabImages. The labels are rewritten in ShowChapter, so they follow a change
        /// of language, and in Update, to add the council's waiting count.
        /// </summary>
        private readonly List<TextMeshProUGUI> _tabTexts = new List<TextMeshProUGUI>();
        /// <summary>
        /// Maps a chapter Id to the ModName of the section selected on that chapter.
        /// SelectedSection falls back to the first section when the entry is missing or no longer
        /// matches.
        /// </summary>
        private readonly Dictionary<string, string> _selectedByChapter = new Dictionary<string, string>();
        /// <summary>
        /// Proposed raw values not yet sent, keyed by Key(section, label). Only a non-host fills
        /// it. RebuildRight never clears it, so a draft outlives page changes until Cancel or
        /// SendDraft empties it.
        /// </summary>
        private readonly Dictionary<string, float> _draft = new Dictionary<string, float>();
        /// <summary>
        /// Closures that make the current right page's widgets reread their values. RebuildRight
        /// clears the list before it builds a page, so closures that point at destroyed widgets are
        /// dropped.
        /// </summary>
        private readonly List<Action> _refreshers = new List<Action>();
        /// <summary>
        /// Shows the AppearancePreview texture. It is assigned each time BuildAppearanceLeft runs.
        /// </summary>
        private RawImage _previewImage;

        // --- Building ---

        private const float BookWidth = 1300f;
        /// <summary>
        /// Also used as the spine's height, so the spine spans the whole book.
        /// </summary>
        private const float BookHeight = 770f;

        /// <summary>
        /// Roots of the two pages. Each one has a vertical layout and is emptied by Ui.Clear before
        /// it is filled again.
        /// </summary>
        private RectTransform _left, _right;
        /// <summary>
        /// Labels of the navigation buttons. Build leaves them empty and ShowChapter writes them in
        /// the current language.
        /// </summary>
        private TextMeshProUGUI _navPrevious, _navNext, _navClose, _navLanguage, _navAppearance, _navKeys;
        /// <summary>
        /// Index into Chapter.All. It keeps the last real chapter while the appearance or keys page
        /// is shown, so Previous and Next step on from there.
        /// </summary>
        private int  _chapter = 0;
        /// <summary>
        /// Unscaled time before which Update does nothing. This limits its work to about four times
        /// a second, even while the game is paused.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Signature of the proposals the council page was built from. RebuildRight resets it, and
        /// only BuildCouncil sets it again.
        /// </summary>
        private string _councilSignature;
        /// <summary>
        /// Name of the preset highlighted on the presets chapter. RebuildLeft resets it to the
        /// first preset when it is null or names a preset that no longer exists.
        /// </summary>
        private string _selectedPreset;
        /// <summary>
        /// Feedback line on the presets page. It survives rebuilds until a preset is deleted.
        /// </summary>
        private string _presetMessage;
        /// <summary>
        /// Raised while a refresher writes a slider's value, so the slider's change callback does
        /// not come back through Change as if the player had moved it.
        /// </summary>
        private bool _suppress;
        /// <summary>
        /// The ReadOnly value the right page was built with. Update compares it with the live value
        /// to know when to rebuild.
        /// </summary>
        private bool _shownReadOnly;
        /// <summary>
        /// Together with _keysPage, this chooses the special page. Current checks keys first, and
        /// each Show method sets one flag and clears the other.
        /// </summary>
        private bool _appearance;
        private bool _keysPage;

        /// <summary>
        /// Persisted chapter index. It may be null, in which case chapter 0 is used and nothing is
        /// saved.
        /// </summary>
        public static ConfigEntry<int> LastChapter;
        /// <summary>
        /// Key entry waiting for a new binding. While it is set, TickKeyCapture reads raw keys; any
        /// page switch clears it.
        /// </summary>
        private ConfigEntry<KeyCode> _capture;
        /// <summary>
        /// Set on the frame a capture ends, so the next idle call to TickKeyCapture still reports
        /// the key as taken, then clears it.
        /// </summary>
        private bool _captureEnded;

        /// <summary>
        /// Keys wins over Appearance when both flags are set. Otherwise this is the chapter at
        /// _chapter.
        /// </summary>
        private Chapter Current => _keysPage ? Chapter.Keys : _appearance ? Chapter.Appearance : Chapter.All[_chapter];

        /// <summary>
        /// Builds the whole hierarchy once and returns it hidden. The pages stay empty until the
        /// first Show.
        /// </summary>
        public static GrimoireView Create()
        {
            GameObject root = new GameObject("LycansGrimoire");
            // Keeps the overlay alive across scene loads, so one instance serves the whole
            // session.
            DontDestroyOnLoad(root);

            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this canvas above screen-space canvases with a lower
            // order.
            canvas.sortingOrder = 5000;

            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            // The UI is sized for 1920x1080 and scaled from it. With match 0.5, width and height
            // weigh equally, so at 3840x2160 the scale factor is 2.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();

            GrimoireView view = root.AddComponent<GrimoireView>();
            // Clamps a stored index that is now out of range. For example, a stored 9 with six
            // chapters gives 5.
            view._chapter = LastChapter != null ? Mathf.Clamp(LastChapter.Value, 0, Chapter.All.Length - 1) : 0;
            // Build must run while the object is active and before it is hidden, so the tab and
            // nav fields exist before any Show.
            view.Build();
            root.SetActive(false);
            return view;
        }

        /// <summary>
        /// Uses activeSelf, the object's own flag, which Show toggles.
        /// </summary>
        public bool IsOpen => gameObject.activeSelf;

        public void Show(bool open)
        {
            // Makes repeated calls with the same state do nothing, so reopening does not reset the
            // page.
            if (open == IsOpen) return;

            if (open)
            {
                // Buttons only get clicks if some EventSystem exists, so one is made before the
                // first display if needed.
                EnsureEventSystem();
                gameObject.SetActive(true);

                // In game the book opens on the player's own role; otherwise on a running vote.
                if (ReadOnly)
                    OpenOnOwnRole();
                else if (ModProposals.IsAvailable && ModProposals.List().Any(p => p.Status == ProposalStatus.Voting))
                    _chapter = Array.FindIndex(Chapter.All, c => c.IsCouncil);

                // Even when no rule above changed _chapter, both pages are redrawn with fresh
                // values on every open.
                ShowChapter(_chapter);
                return;
            }

            // The appearance preview is switched off on close, whichever page was showing.
            AppearancePreview.Get().SetActive(false);
            gameObject.SetActive(false);
        }

        private static void EnsureEventSystem()
        {
            // Looks beyond EventSystem.current for any existing EventSystem, so one that the game
            // already made is reused rather than duplicated.
            if (EventSystem.current != null || FindObjectOfType<EventSystem>() != null) return;

            GameObject system = new GameObject("LycansGrimoireEventSystem");
            DontDestroyOnLoad(system);
            system.AddComponent<EventSystem>();
            // The input module turns mouse and keyboard into the pointer events the buttons and
            // sliders listen to.
            system.AddComponent<StandaloneInputModule>();
        }

        /// <summary>
        /// Creates the static skeleton: the backdrop, the book with its two pages and spine, the
        /// chapter tabs above it and the navigation row below it. Page content comes later from
        /// RebuildLeft and RebuildRight.
        /// </summary>
        private void Build()
        {
            RectTransform root = (RectTransform)transform;
            // A backdrop that fills the whole screen behind the book.
            Ui.Fill(Ui.Panel(root, "Night", Palette.Night, true).rectTransform, 0f, 0f, 0f, 0f);

            // The book is 1300 by 770 reference units, centred and moved 10 units down.
            RectTransform book = Ui.Center(Ui.Rect(root, "Book"), BookWidth, BookHeight, 0f, -10f);
            // Negative insets make the leather extend 22 units beyond the book on every side, and
            // the darker edge 8 units, which frames the pages.
            Ui.Fill(Ui.Panel(book, "Leather", Palette.Leather).rectTransform, -22f, -22f, -22f, -22f);
            Ui.Fill(Ui.Panel(book, "LeatherEdge", Palette.LeatherDark).rectTransform, -8f, -8f, -8f, -8f);

            // The left page covers the horizontal anchors 0 to 0.5 and the right page 0.5 to 1, so
            // each is exactly half the book.
            _left = Ui.Place(Ui.Panel(book, "PageLeft", Palette.PageLeft).rectTransform,
                Vector2.zero, new Vector2(0.5f, 1f), Vector2.zero, Vector2.zero);
            _right = Ui.Place(Ui.Panel(book, "PageRight", Palette.PageRight).rectTransform,
                new Vector2(0.5f, 0f), Vector2.one, Vector2.zero, Vector2.zero);
            // RectOffset takes left, right, top and bottom padding. The pages are padded a little
            // differently so the text clears the spine.
            Ui.Vertical(_left.gameObject, 8f, new RectOffset(55, 52, 44, 30));
            Ui.Vertical(_right.gameObject, 8f, new RectOffset(52, 50, 40, 26));

            // Created after the pages, so it is drawn on top of the seam between them.
            Ui.Center(Ui.Panel(book, "Spine", Palette.Spine).rectTransform, 36f, BookHeight, 0f, 0f);

            // The chapters' tabs, above the book.
            RectTransform tabs = Ui.Place(Ui.Rect(book, "Tabs"), new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(10f, 26f), new Vector2(-10f, 70f));
            Ui.Horizontal(tabs.gameObject, 6f, TextAnchor.LowerLeft);
            for (int i = 0; i < Chapter.All.Length; i++)
            {
                // A copy for the click closure. The for-loop variable is one shared variable, so
                // capturing i would make every tab open index Chapter.All.Length.
                int index = i;
                Button tab = Ui.Button(tabs, Chapter.All[i].Tab, Palette.LeatherDark, Palette.PaperLight, 19f,
                    () => ShowChapter(index));
                Ui.Layout(tab, 40f, 160f, -1);
                // Keeps the tab's Image and label, so ShowChapter can colour the selected tab and
                // rewrite the labels.
                _tabImages.Add(tab.GetComponent<Image>());
                _tabTexts.Add(tab.GetComponentInChildren<TextMeshProUGUI>());
            }

            // The navigation, below the book; its labels are written by ShowChapter.
            RectTransform nav = Ui.Place(Ui.Rect(book, "Nav"), new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0f, -78f), new Vector2(0f, -32f));
            Ui.Horizontal(nav.gameObject, 14f, TextAnchor.MiddleCenter);

            // Steps back with wrap-around. Adding the length before subtracting keeps the modulo
            // non-negative: with six chapters, 0 gives (0+6-1)%6 = 5.
            _navPrevious = Ui.Layout(Ui.Button(nav, "", Palette.LeatherDark, Palette.PaperLight, 18f,
                () => ShowChapter((_chapter + Chapter.All.Length - 1) % Chapter.All.Length)), 42f, 170f, -1)
                .GetComponentInChildren<TextMeshProUGUI>();
            _navClose = Ui.Layout(Ui.Button(nav, "", Palette.Red, Palette.PaperLight, 18f,
                () => Show(false)), 42f, 140f, -1).GetComponentInChildren<TextMeshProUGUI>();
            // Steps forward with wrap-around. With six chapters, 5 gives 0.
            _navNext = Ui.Layout(Ui.Button(nav, "", Palette.LeatherDark, Palette.PaperLight, 18f,
                () => ShowChapter((_chapter + 1) % Chapter.All.Length)), 42f, 170f, -1)
                .GetComponentInChildren<TextMeshProUGUI>();
            _navAppearance = Ui.Layout(Ui.Button(nav, "", Palette.Gold, Palette.PaperLight, 18f, ShowAppearance),
                42f, 190f, -1).GetComponentInChildren<TextMeshProUGUI>();
            _navKeys = Ui.Layout(Ui.Button(nav, "", Palette.Gold, Palette.PaperLight, 18f, ShowKeys),
                42f, 150f, -1).GetComponentInChildren<TextMeshProUGUI>();
            // Cycles the language and then redraws everything through ShowChapter.
            _navLanguage = Ui.Layout(Ui.Button(nav, "", Palette.Blue, Palette.PaperLight, 16f, CycleLanguage),
                42f, 220f, -1).GetComponentInChildren<TextMeshProUGUI>();
        }

        // --- Appearance ---

        /// <summary>
        /// The verso: the player's portrait, always up to date, and the buttons that turn it
        /// and switch between villager and wolf.
        /// </summary>
        private void BuildAppearanceLeft()
        {
            // A small fixed spacer between the left page's heading and the portrait.
            Ui.Layout(Ui.Rect(_left, "Space"), 6f, -1, -1);

            Image frame = Ui.Panel(_left, "PreviewFrame", Palette.Gold);
            Ui.Round(frame, 22f);
            // flexibleHeight 1 lets the frame take whatever height the page has left.
            Ui.Layout(frame, 430f, -1, -1).flexibleHeight = 1f;

            Image inner = Ui.Panel(frame.transform, "PreviewInner", Palette.LeatherDark);
            Ui.Round(inner, 18f);
            Ui.Fill(inner.rectTransform, 4f, 4f, 4f, 4f);
            // The mask clips the portrait to the rounded inner panel, and showMaskGraphic keeps
            // the panel's dark colour visible behind it.
            inner.gameObject.AddComponent<Mask>().showMaskGraphic = true;

            RectTransform surface = Ui.Rect(inner.transform, "Preview");
            _previewImage = surface.gameObject.AddComponent<RawImage>();
            Ui.Fill(_previewImage.rectTransform, 0, 0, 0, 0);
            // The portrait ignores raycasts, so it never catches clicks meant for other controls.
            _previewImage.raycastTarget = false;

            AppearancePreview preview = AppearancePreview.Get();
            // The texture belongs to the shared preview object, which renders the portrait. This
            // page only displays it.
            _previewImage.texture = preview.Texture;

            GameObject controls = Ui.Rect(_left, "PreviewControls").gameObject;
            Ui.Horizontal(controls, 10f, TextAnchor.MiddleCenter);
            Ui.Layout(controls.GetComponent<RectTransform>(), 44f, -1, -1);
            // Each arrow turns the portrait by 45 degrees. The lambdas capture the preview fetched
            // above.
            Pill(controls.transform, "⟲", false, () => preview.Yaw -= 45f, 56, 22);
            // Switching kind rebuilds the left page, so the two pills swap their gold highlight.
            Pill(controls.transform, S.Villager, !preview.Wolf, () => { preview.Wolf = false; RebuildLeft(); }, 150, 17);
            Pill(controls.transform, S.Wolf, preview.Wolf, () => { preview.Wolf = true; RebuildLeft(); }, 150, 17);
            Pill(controls.transform, "⟳", false, () => preview.Yaw += 45f, 56, 22);

            // When the preview reports that it cannot render, its message is shown under the
            // controls.
            if (preview.Unavailable != null)
            {
                Ui.Text(_left, preview.Unavailable, 15f, Palette.InkSoft, FontStyles.Italic,
                    TextAlignmentOptions.Center);
            }
        }

        /// <summary>
        /// A rounded button in gold when active and leather otherwise. The width is fixed and the
        /// height is 38.
        /// </summary>
        private static Button Pill(Transform parent, string label, bool active, UnityAction onClick,
            float width, float size = 17f)
        {
            Button button = Ui.Button(parent, label, active ? Palette.Gold : Palette.Leather,
                Palette.PaperLight, size, onClick);
            Ui.Round(button.GetComponent<Image>(), 18f);
            Ui.Layout(button, 38f, width, -1);
            return button;
        }

        /// <summary>
        /// False when there is no GameManager instance or no runner, so this view treats such a
        /// session as a client.
        /// </summary>
        private static bool IsHost => GameManager.Instance?.Runner?.IsServer ?? false;

        /// <summary>Outside the selection (and without edit mode) everybody only reads.</summary>
        private static bool ReadOnly => GameManager.LocalGameState != GameState.EGameState.Pregame
            && !GrimoireEditMode.Enabled;

        /// <summary>Rebuilds the appearance pages, if they are still the ones on screen.</summary>
        private void RebuildAppearancePages()
        {
            // Reached through Invoke about 0.4 s after a skin pick. The check means that, if the
            // player has closed the book or left the page in the meantime, nothing is redrawn.
            if (IsOpen && Current.IsAppearance)
            {
                RebuildLeft();
                RebuildRight();
            }
        }

        /// <summary>
        /// Fills the right page with galleries for villager and wolf skins, colour swatches and a
        /// hat stepper. Each appears only when its hooks or data are available.
        /// </summary>
        private void BuildAppearance()
        {
            Header(S.AppearanceTitle);

            // In read-only mode a gold note explains that nothing can be changed, and every
            // control below is built as non-interactable.
            if (ReadOnly)
            {
                Image note = Ui.Panel(_right, "Note", Palette.Gold);
                Ui.Round(note, 12f);
                Ui.Fill(Ui.Text(note.transform, S.AppearanceReadOnly, 16f, Palette.PaperLight).rectTransform,
                    14, 14, 6, 6);
                Ui.Layout(note, 36f, -1, -1);
            }

            RectTransform area = Ui.Rect(_right, "Appearance");
            Ui.Layout(area, -1, -1, -1).flexibleHeight = 1f;
            RectTransform list = Ui.Scroll(area, 10f);

            PlayerController local = PlayerController.Local;
            // Without a local player there is nothing to dress, so the page stops after a message.
            if (local == null)
            {
                Ui.Text(list, S.AppearanceNoGame, 18f, Palette.InkSoft, FontStyles.Italic);
                return;
            }

            if (AppearanceHooks.SkinsAvailable)
            {
                SkinList(Card(list, S.VillagerSkin), false);
                SkinList(Card(list, S.WolfSkin), true);
            }

            // The colour card needs both the colour hook and at least one known colour.
            if (AppearanceHooks.ColorsAvailable && PlayerColors.Count > 0)
            {
                Transform card = Card(list, S.Color);
                Swatches(card);
                string current = AppearanceHooks.CurrentSkin(false);
                // Warns when the villager skin currently worn has no colours, since a swatch then
                // has no visible effect on it.
                if (current != null && !PlayerSkins.HasColors(current))
                    Ui.Text(card, S.NoSkinColors, 14f, Palette.InkSoft, FontStyles.Italic);
            }

            // A hat stepper is offered only if the local player has a hats object.
            if (local.hats != null)
            {
                Stepper(Card(list, S.Hat), () => HatName(PlayerController.Local),
                    step => StepHat(step));
            }

        }

        /// <summary>
        /// A rounded, faintly tinted panel with a bold red title. Callers add their rows to the
        /// transform it returns.
        /// </summary>
        private static Transform Card(RectTransform list, string title)
        {
            Image card = Ui.Panel(list, "Card", new Color(0.35f, 0.24f, 0.13f, 0.10f));
            Ui.Round(card, 16f);
            Ui.Vertical(card.gameObject, 8f, new RectOffset(16, 16, 12, 14));
            Ui.Text(card.transform, title, 19f, Palette.Red, FontStyles.Bold);
            return card.transform;
        }

        /// <summary>A skin gallery: the game's own look first, then the skins of that kind.</summary>
        private void SkinList(Transform card, bool werewolf)
        {
            // The key of the skin worn now. Because the game-look entry has a null key, it is the
            // one marked as active when CurrentSkin returns null.
            string current = AppearanceHooks.CurrentSkin(werewolf);

            var names = new List<KeyValuePair<string, string>>
                { new KeyValuePair<string, string>(null, S.GameLook) };
            // Each definition's value array holds the display name at index 0 and the werewolf
            // flag at index 1. Only the skins of the requested kind follow the game look.
            names.AddRange(PlayerSkins.Definitions().Where(d => (bool)d.Value[1] == werewolf)
                .Select(d => new KeyValuePair<string, string>(d.Key, (string)d.Value[0])));

            // Three skins to a row.
            GameObject grid = Ui.Rect(card, "Skins").gameObject;
            GridLayoutGroup wall = grid.AddComponent<GridLayoutGroup>();
            wall.cellSize = new Vector2(176f, 36f);
            wall.spacing = new Vector2(8f, 8f);
            // The height is the number of rows of three times 44 (a 36-unit cell plus 8 spacing).
            // For example, 7 entries give ceil(7/3) = 3 rows, so 132.
            Ui.Layout(grid.GetComponent<RectTransform>(), Mathf.CeilToInt(names.Count / 3f) * 44, -1, -1);

            foreach (KeyValuePair<string, string> skin in names)
            {
                // Taken into a local so each button's closure keeps its own key.
                string key = skin.Key;
                bool active = key == current;
                Button button = Ui.Button(grid.transform, (active ? "✓ " : "") + skin.Value,
                    active ? Palette.Gold : Palette.PaperLight, active ? Palette.PaperLight : Palette.Ink,
                    16f, () =>
                    {
                        // Checked again at click time, because the game can leave Pregame after
                        // the page was built.
                        if (ReadOnly) return;
                        AppearanceHooks.ChooseSkin(werewolf, key);
                        // The preview switches to the kind just picked, without waiting for the
                        // skin to apply.
                        AppearancePreview.Get().Wolf = werewolf; // the portrait shows what was just picked
                        // The pick takes a moment to settle: the pages are rebuilt afterwards.
                        Invoke("RebuildAppearancePages", 0.4f);
                    });
                Ui.Round(button.GetComponent<Image>(), 18f);
                // Also disabled visually in read-only mode. The check at click time still guards
                // the case where the state changed after building.
                button.interactable = !ReadOnly;
            }
        }

        /// <summary>
        /// A grid of round colour dots inside gold rings. The ring of the colour currently worn
        /// stays gold, and the others are transparent.
        /// </summary>
        private void Swatches(Transform card)
        {
            GameObject wall = Ui.Rect(card, "Swatches").gameObject;
            GridLayoutGroup grid = wall.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(36f, 36f);
            grid.spacing = new Vector2(7f, 7f);

            int count = PlayerColors.Count;
            // The height assumes 12 swatches per row, each 43 units tall (36 plus 7 spacing). For
            // example, 20 colours give 2 rows, so 86.
            Ui.Layout(wall.GetComponent<RectTransform>(), Mathf.CeilToInt(count / 12f) * 43, -1, -1);

            for (int index = 0; index < count; index++)
            {
                // Copied for the click closure, so each swatch requests its own index.
                int color = index;
                Image ring = Ui.Panel(wall.transform, "Ring", Palette.Gold, true);
                Ui.Round(ring, 18f);
                Color c = ColorManager.GetColor(index);
                // The colour's alpha is forced to 1, so a translucent palette entry still shows as
                // a solid dot.
                Image dot = Ui.Panel(ring.transform, "Dot", new Color(c.r, c.g, c.b, 1f));
                Ui.Round(dot, 15f);
                Ui.Fill(dot.rectTransform, 4f, 4f, 4f, 4f);

                Button swatch = ring.gameObject.AddComponent<Button>();
                // The dot is the button's target graphic, which leaves the ring's colour free to
                // mark the current selection.
                swatch.targetGraphic = dot;
                swatch.interactable = !ReadOnly;
                swatch.onClick.AddListener(() =>
                {
                    if (ReadOnly) return;
                    AppearanceHooks.RequestColor(color);
                    AppearancePreview.Get().Wolf = false; // the colour belongs to the villager
                });

                // The mark reads the local player's colour on every call. Registered as a
                // refresher, it moves the gold ring when the game reports a new colour after the
                // request.
                Action mark = () => ring.color = PlayerColors.Get(PlayerController.Local) == color
                    ? Palette.Gold : new Color(0, 0, 0, 0);
                mark();
                _refreshers.Add(mark);
            }
        }

        /// <summary>A choice of a few values, moved with two arrows.</summary>
        private void Stepper(Transform card, Func<string> value, Action<int> step)
        {
            // A row with an arrow on each side of a value box. step receives -1 or +1 and value
            // supplies the label.
            GameObject row = Ui.Rect(card, "Stepper").gameObject;
            Ui.Horizontal(row, 10f, TextAnchor.MiddleLeft);
            Ui.Layout(row.GetComponent<RectTransform>(), 40f, -1, -1);

            Button previous = Pill(row.transform, "◀", false, () => { if (!ReadOnly) step(-1); }, 54, 20);

            Image box = Ui.Panel(row.transform, "Value", Palette.PaperLight);
            Ui.Round(box, 18f);
            Ui.Layout(box, 38f, 300f, -1);
            TextMeshProUGUI label = Ui.Text(box.transform, value(), 18f, Palette.Ink, FontStyles.Bold,
                TextAlignmentOptions.Center);
            Ui.Fill(label.rectTransform, 10, 10, 2, 2);

            Button next = Pill(row.transform, "▶", false, () => { if (!ReadOnly) step(1); }, 54, 20);
            // Both arrows follow the read-only state at build time. Their closures check again at
            // click time.
            previous.interactable = next.interactable = !ReadOnly;

            // The label is read again on each refresh, so the effect of a step appears without
            // rebuilding the page.
            _refreshers.Add(() => label.text = value());
        }

        /// <summary>
        /// Formats the worn hat as "position / count · name", using the child object's name with
        /// underscores turned into spaces and "(Clone)" removed. For example, index 2 of 5 named
        /// "Top_Hat(Clone)" gives "3 / 5 · Top Hat".
        /// </summary>
        private static string HatName(PlayerController local)
        {
            if (local == null || local.hats == null) return "—";
            int worn = local.HatIndex;
            int count = local.hats.transform.childCount;
            // An index outside the children, such as -1, is shown as no hat.
            if (worn < 0 || worn >= count) return S.NoHat;

            string name = local.hats.transform.GetChild(worn).name.Replace("_", " ").Replace("(Clone)", "").Trim();
            return (worn + 1) + " / " + count + " · " + name;
        }

        private static void StepHat(int step)
        {
            PlayerController local = PlayerController.Local;
            // Hats can only be stepped in Pregame, whatever the edit mode allows for other
            // settings.
            if (local == null || local.hats == null || GameManager.LocalGameState != GameState.EGameState.Pregame) return;
            // A positive step moves forward through the hats and any other step moves back. The
            // stepper never passes 0.
            local.UpdateHatLocal(step > 0);
            AppearancePreview.Get().Wolf = false; // only the villager wears one
        }

        // --- The mods' keys ---

        private void ShowKeys()
        {
            _keysPage = true;
            _appearance = false;
            _capture = null;
            for (int i = 0; i < _tabImages.Count; i++) _tabImages[i].color = Palette.LeatherDark;
            AppearancePreview.Get().SetActive(false);
            RebuildLeft();
            RebuildRight();
        }

        /// <summary>
        /// Polled while a key may be captured. Reads the raw keys instead of the input axes:
        /// changing a key must not depend on the old one still working, and Escape throws the
        /// capture away rather than keeping it.
        /// </summary>
        public bool TickKeyCapture()
        {
            // While no capture is running, this returns true only on the first call after a
            // capture ended, then clears the flag.
            if (_capture == null)
            {
                // The frame after a capture still swallows the key that ended it.
                bool closed = _captureEnded;
                _captureEnded = false;
                return closed;
            }

            // The first key pressed this frame ends the capture. The method returns true on every
            // call during a capture, pressed or not, so the caller treats input as taken.
            foreach (KeyCode key in AllKeys)
            {
                if (!Input.GetKeyDown(key)) continue;

                // Escape leaves the key as it was.
                if (key != KeyCode.Escape) _capture.Value = key;
                _capture = null;
                _captureEnded = true;
                // The right page is rebuilt, so the row shows the new key instead of the waiting
                // mark.
                RebuildRight();
                break;
            }
            return true; // Escape must not close the grimoire
        }

        /// <summary>
        /// Every KeyCode except None and the left and right mouse buttons, so a click on the page
        /// cannot become the new binding.
        /// </summary>
        private static readonly KeyCode[] AllKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
            .Where(k => k != KeyCode.None && k != KeyCode.Mouse0 && k != KeyCode.Mouse1).ToArray();

        /// <summary>
        /// Strips the "Lycans " prefix from the plugin name, so "Lycans Roles" is listed as
        /// "Roles".
        /// </summary>
        private static string ModLabel(PluginInfo plugin) =>
            plugin.Metadata.Name.Replace("Lycans ", "");

        /// <summary>
        /// Lists, for each loaded plugin whose GUID starts with "lycans.", its KeyCode config
        /// entries. Groups are sorted by label, and keys bound more than once are marked.
        /// </summary>
        private void BuildKeys()
        {
            Header(Chapter.Keys.Title);
            Ui.Text(_right, S.KeysDuplicate, 15f, Palette.InkSoft, FontStyles.Italic);

            RectTransform area = Ui.Rect(_right, "Keys");
            Ui.Layout(area, -1, -1, -1).flexibleHeight = 1f;
            RectTransform list = Ui.Scroll(area, 6f);

            // Each mod's own keys only: the game's shortcuts are not pretended to be ours.
            var groups = new List<KeyValuePair<string, List<ConfigEntry<KeyCode>>>>();
            var counts = new Dictionary<KeyCode, int>();
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                // Skips plugins that have no loaded instance or do not belong to this family of
                // mods.
                if (plugin.Instance == null || !plugin.Metadata.GUID.StartsWith("lycans.", StringComparison.Ordinal)) continue;

                // Only the KeyCode entries of the plugin's config are kept. A plugin with none is
                // left off the page.
                var keys = plugin.Instance.Config.Select(p => p.Value).OfType<ConfigEntry<KeyCode>>().ToList();
                if (keys.Count == 0) continue;

                groups.Add(new KeyValuePair<string, List<ConfigEntry<KeyCode>>>(ModLabel(plugin), keys));
                foreach (ConfigEntry<KeyCode> key in keys)
                    counts[key.Value] = counts.TryGetValue(key.Value, out int n) ? n + 1 : 1;
            }

            // Groups are ordered by label with the current culture's comparison.
            foreach (KeyValuePair<string, List<ConfigEntry<KeyCode>>> group in groups.OrderBy(g => g.Key, StringComparer.CurrentCulture))
            {
                Ui.Text(list, group.Key, 19f, Palette.Red, FontStyles.Bold);
                foreach (ConfigEntry<KeyCode> entry in group.Value)
                    KeyRow(list, entry, counts[entry.Value] > 1);
            }
        }

        /// <summary>
        /// One binding: its label, a button that starts a capture showing the current key, and a
        /// reset button.
        /// </summary>
        private void KeyRow(RectTransform list, ConfigEntry<KeyCode> key, bool duplicate)
        {
            GameObject row = Ui.Rect(list, "Key").gameObject;
            Ui.Horizontal(row, 10f, TextAnchor.MiddleLeft);
            row.AddComponent<LayoutElement>().preferredHeight = 38f;

            // The entry's description is used when it is not empty; otherwise the config key's own
            // name is shown.
            string label = key.Description?.Description?.Length > 0 ? key.Description.Description : key.Definition.Key;
            TextMeshProUGUI text = Ui.Text(row.transform, label, 16f, Palette.Ink);
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            Ui.Layout(text, -1, -1, 1f);

            // The row that is waiting for a key shows "…" in gold. A duplicated key is red and any
            // other key dark.
            bool waiting = _capture == key;
            Color button = waiting ? Palette.Gold : duplicate ? Palette.Red : Palette.LeatherDark;
            Ui.Layout(Ui.Button(row.transform, waiting ? "…" : key.Value.ToString(), button, Palette.PaperLight, 16f,
                () => { _capture = key; AskForKey(); }), 34f, 150f, -1);

            Ui.Layout(Ui.Button(row.transform, "↺", Palette.Blue, Palette.PaperLight, 16f,
                () => { key.Value = (KeyCode)key.DefaultValue; _capture = null; RebuildRight(); }), 34f, 44f, -1);
        }

        /// <summary>
        /// Redraws the right page so the waiting row appears, then shows a four-second toast asking
        /// for a key.
        /// </summary>
        private void AskForKey()
        {
            RebuildRight();
            ModToast.Show(S.KeysPress, 4f);
        }

        /// <summary>
        /// Switches to the appearance page. No tab is highlighted and the preview is switched on
        /// for the portrait.
        /// </summary>
        private void ShowAppearance()
        {
            _appearance = true;
            _keysPage = false;
            _capture = null;
            for (int i = 0; i < _tabImages.Count; i++) _tabImages[i].color = Palette.LeatherDark;
            _navAppearance.text = "✦ " + S.AppearanceTab;
            AppearancePreview.Get().SetActive(true);
            RebuildLeft();
            RebuildRight();
        }

        /// <summary>
        /// The main page switch. It clears the special pages and any capture, remembers and saves
        /// the chapter, rewrites every label in the current language, and redraws both pages.
        /// </summary>
        private void ShowChapter(int index)
        {
            _appearance = false;
            _keysPage = false;
            _capture = null;
            _chapter = index;
            // Saved on each switch, so the next Create opens on this chapter.
            if (LastChapter != null) LastChapter.Value = index;

            for (int i = 0; i < _tabImages.Count; i++)
            {
                // Only the selected tab is red. The labels are reset here, which also removes a
                // council count until the next Update adds it back.
                _tabImages[i].color = i == index ? Palette.Red : Palette.LeatherDark;
                _tabTexts[i].text = Chapter.All[i].Tab;
            }
            _navPrevious.text = S.Previous;
            _navNext.text = S.Next;
            _navClose.text = S.Close;
            _navAppearance.text = "✦ " + S.AppearanceTab;
            _navKeys.text = "✦ " + Chapter.Keys.Tab;

            // When the stored choice is not one of the languages (for example "auto"), the index
            // is -1 and the label shows Auto with the name of the language in effect.
            int language = Array.IndexOf(Translations.Languages, Translations.Choice);
            _navLanguage.text = S.Language + " : " +
                (language >= 0 ? Translations.LanguageNames[language]
                               : S.Auto + " (" + Translations.LanguageNames[Array.IndexOf(Translations.Languages, Translations.Language)] + ")");

            // The preview runs only if the chapter itself is an appearance chapter, since both
            // special flags were just cleared.
            AppearancePreview.Get().SetActive(Current.IsAppearance);
            RebuildLeft();
            RebuildRight();
        }

        /// <summary>
        /// Chooses the summary chapter, then moves to the page of the local player's secondary role
        /// or, failing that, of the primary role, when a registered section matches.
        /// </summary>
        private void OpenOnOwnRole()
        {
            _chapter = Array.FindIndex(Chapter.All, c => c.IsSummary);

            PlayerController local = PlayerController.Local;
            if (local == null) return;

            // Secondary role first, then the primary one.
            ExtendedRole secondary = ExtendedRoles.Get(local);
            // A null key stands for "no secondary role" and is skipped in the loop below.
            string[] keys = { secondary == ExtendedRole.None ? null : secondary.ToString(), local.Role.ToString() };
            foreach (string key in keys)
            {
                ModConfigSection page = key == null ? null
                    : ModConfigRegistry.Sections.FirstOrDefault(s => s.RoleKey == key);
                if (page == null) continue;

                // A section whose chapter does not exist is passed over, and the next key is
                // tried.
                int index = Array.FindIndex(Chapter.All, c => c.Id == ChapterOf(page));
                if (index < 0) continue;

                _chapter = index;
                // Selects that mod on its chapter, so the page opens on the role rather than on
                // the first entry.
                _selectedByChapter[Chapter.All[index].Id] = page.ModName;
                return;
            }
        }

        /// <summary>
        /// The index plus one steps through the list. From auto (-1) it goes to 0, the first
        /// language, and from the last language it reaches Length, which goes back to "auto".
        /// </summary>
        private void CycleLanguage()
        {
            // auto -> each language in turn -> auto
            int choice = Array.IndexOf(Translations.Languages, Translations.Choice) + 1;
            Translations.SetLanguage(choice < Translations.Languages.Length ? Translations.Languages[choice] : "auto");
            ShowChapter(_chapter);
        }

        /// <summary>
        /// A section naming an unknown chapter falls back to "rules", so every section has a
        /// chapter.
        /// </summary>
        private static string ChapterOf(ModConfigSection section) =>
            ModChapters.All.Contains(section.ChapterId) ? section.ChapterId : "rules";

        /// <summary>
        /// Lists, for each chapter that holds mods, the enabled sections that are not info
        /// sections, with their current values. Each row opens its mod's page.
        /// </summary>
        private void BuildSummary()
        {
            Header(S.GameRules);
            Banner();

            RectTransform area = Ui.Rect(_right, "Summary");
            Ui.Layout(area, -1, -1, -1).flexibleHeight = 1f;
            RectTransform list = Ui.Scroll(area, 6f);

            int total = 0;
            for (int chapterIndex = 0; chapterIndex < Chapter.All.Length; chapterIndex++)
            {
                Chapter chapter = Chapter.All[chapterIndex];
                if (!chapter.HoldsMods) continue;

                // Only enabled sections count, so a chapter whose mods are all disabled gets no
                // heading.
                var active = SectionsOf(chapter).Where(s => s.GetEnabled() && !s.IsInfo).ToList();
                if (active.Count == 0) continue;

                Ui.Text(list, chapter.Title, 20f, Palette.Red, FontStyles.Bold);
                foreach (ModConfigSection section in active)
                {
                    Image row = Ui.Panel(list, "Mod", Palette.Row, true);
                    Ui.Vertical(row.gameObject, 2f, new RectOffset(10, 10, 6, 6));
                    Ui.Text(row.transform, section.DisplayName + "  <size=75%><color=#9b493d>›</color></size>",
                        18f, Palette.Ink, FontStyles.Bold);

                    // Each field is shown as "label : formatted value", joined on one line.
                    // Sections without fields get no value line.
                    string values = string.Join("  ·  ", section.Fields.Select(
                        f => f.Label + " : " + f.Format(f.GetRaw())));
                    if (values.Length > 0)
                        Ui.Text(row.transform, values, 14f, Palette.InkSoft);

                    // The row itself is the door: a click opens that mod's page.
                    Button door = row.gameObject.AddComponent<Button>();
                    door.targetGraphic = row;
                    // Copied for the closure, so each row opens its own chapter rather than the
                    // loop's final index.
                    int index = chapterIndex;
                    door.onClick.AddListener(() =>
                    {
                        // The mod is selected before the switch, so ShowChapter opens directly on
                        // its page.
                        _selectedByChapter[Chapter.All[index].Id] = section.ModName;
                        ShowChapter(index);
                    });
                    total++;
                }
            }

            // When no chapter has an enabled mod, a message replaces the list.
            if (total == 0)
                Ui.Text(list, S.NoActive, 18f, Palette.InkSoft, FontStyles.Italic);
        }

        /// <summary>
        /// Recomputed on every call from the registry and sorted by display name. Callers that need
        /// the list more than once should keep it.
        /// </summary>
        private List<ModConfigSection> SectionsOf(Chapter chapter) =>
            ModConfigRegistry.Sections.Where(s => ChapterOf(s) == chapter.Id)
                .OrderBy(s => s.DisplayName).ToList();

        /// <summary>
        /// Returns the stored selection for the current chapter, the first section when that entry
        /// is missing or stale, or null when the chapter has no sections.
        /// </summary>
        private ModConfigSection SelectedSection()
        {
            var sections = SectionsOf(Current);
            if (sections.Count == 0) return null;

            _selectedByChapter.TryGetValue(Current.Id, out string name);
            return sections.FirstOrDefault(s => s.ModName == name) ?? sections[0];
        }

        // --- Refreshing ---

        private void RebuildLeft()
        {
            Ui.Clear(_left);
            Chapter chapter = Current;

            TextMeshProUGUI kicker = Ui.Text(_left,
                chapter.IsAppearance || chapter.IsKeys ? "✦" : S.Chapter + " " + Ui.Roman(_chapter + 1),
                15f, Palette.Red, FontStyles.Bold);
            kicker.characterSpacing = 12f;

            Ui.Text(_left, chapter.Title, 46f, Palette.Ink, FontStyles.Bold);
            Ui.Layout(Ui.Panel(_left, "Separator", Palette.Gold), 2f, 140f, 0f);
            Ui.Text(_left, chapter.Description, 19f, Palette.InkSoft, FontStyles.Italic);

            if (chapter.IsSummary)
            {
                Ui.Layout(Ui.Rect(_left, "Space"), 10f, -1, -1);
                Ui.Text(_left, S.ActiveMods, 21f, Palette.Ink, FontStyles.Bold);

                var lines = new List<string>();
                // One line per chapter holding mods, as "enabled / total". Info sections are
                // counted in neither figure.
                foreach (Chapter content in Chapter.All.Where(c => c.HoldsMods))
                {
                    var sections = SectionsOf(content).Where(s => !s.IsInfo).ToList();
                    if (sections.Count == 0) continue;

                    int active = sections.Count(s => s.GetEnabled());
                    lines.Add("• " + content.Tab + " : <b>" + S.Active(active, sections.Count) + "</b>");
                }
                Ui.Text(_left, string.Join("\n", lines), 18f, Palette.InkSoft);
                Ui.Layout(Ui.Rect(_left, "Flex"), -1, -1, -1).flexibleHeight = 1f;
            }
            else if (chapter.IsPresets)
            {
                Ui.Layout(Ui.Rect(_left, "Space"), 10f, -1, -1);
                Ui.Text(_left, S.SavedPresets, 21f, Palette.Ink, FontStyles.Bold);

                RectTransform area = Ui.Rect(_left, "Presets");
                Ui.Layout(area, -1, -1, -1).flexibleHeight = 1f;
                RectTransform list = Ui.Scroll(area, 4f);

                List<Preset> presets = Presets.All();
                // Falls back to the first preset when none is selected or the selected one has
                // been deleted.
                if (_selectedPreset == null || presets.All(p => p.name != _selectedPreset))
                    _selectedPreset = presets[0].name;

                foreach (Preset preset in presets)
                {
                    bool active = preset.name == _selectedPreset;
                    // Built-in presets are shown under the Vanilla label with a note; saved ones
                    // show their date.
                    string title = preset.BuiltIn ? S.Vanilla : preset.name;
                    string detail = preset.BuiltIn ? "  <size=70%><i>(" + S.BuiltIn + ")</i></size>"
                                                   : "  <size=70%><i>" + preset.date + "</i></size>";

                    Button button = Ui.Button(list, title + detail, active ? Palette.Gold : new Color(0, 0, 0, 0),
                        active ? Palette.PaperLight : Palette.Ink, 18f, () =>
                    {
                        // Clicking selects the preset and redraws both pages, so the right page
                        // shows its differences.
                        _selectedPreset = preset.name;
                        RebuildLeft();
                        RebuildRight();
                    });
                    button.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.Left;
                    Ui.Layout(button, 32f, -1, -1);
                }
            }
            else if (chapter.IsAppearance)
            {
                BuildAppearanceLeft();
            }
            else if (chapter.IsKeys)
            {
                Ui.Layout(Ui.Rect(_left, "Flex"), -1, -1, -1).flexibleHeight = 1f;
            }
            else if (chapter.IsCouncil)
            {
                Ui.Layout(Ui.Rect(_left, "Space"), 14f, -1, -1);
                Ui.Text(_left, S.HowItWorks, 21f, Palette.Ink, FontStyles.Bold);
                Ui.Text(_left, S.CouncilSteps, 18f, Palette.InkSoft);
                Ui.Layout(Ui.Rect(_left, "Flex"), -1, -1, -1).flexibleHeight = 1f;
            }
            else
            {
                Ui.Layout(Ui.Rect(_left, "Space"), 10f, -1, -1);
                Ui.Text(_left, S.Contents, 21f, Palette.Ink, FontStyles.Bold);

                RectTransform area = Ui.Rect(_left, "Summary");
                Ui.Layout(area, -1, -1, -1).flexibleHeight = 1f;
                RectTransform list = Ui.Scroll(area, 4f);

                ModConfigSection selected = SelectedSection();
                List<ModConfigSection> sections = SectionsOf(chapter);
                if (sections.Count == 0)
                    Ui.Text(list, S.NoModInChapter, 17f, Palette.InkSoft, FontStyles.Italic);

                // Roles come in two kinds, each with its own heading.
                bool roles = chapter.Id == "roles";
                bool grouped = roles || sections.Any(s => s.Group == "native");
                // Starts at -1 so the first section always produces a heading.
                int headed = -1;
                // OrderBy is stable, so the display-name order from SectionsOf is kept within each
                // group.
                foreach (ModConfigSection section in sections.OrderBy(GroupOf))
                {
                    int group = GroupOf(section);

                    if (grouped && group != headed)
                    {
                        headed = group;
                        // The roles chapter uses role-specific headings. Elsewhere the secondary
                        // group keeps its name and the others are called native or modded.
                        string heading = group == GroupSecondary ? S.SecondaryRoles :
                                         group == GroupNative    ? (roles ? S.GameRoles : S.NativeGroup) :
                                         roles ? S.PrimaryRoles : S.ModdedGroup;
                        TextMeshProUGUI headingText = Ui.Text(list, heading, 16f, Palette.Red, FontStyles.Bold);
                        headingText.characterSpacing = 4f;
                    }

                    // Compared by ModName, the same key that _selectedByChapter stores.
                    bool active = selected != null && section.ModName == selected.ModName;
                    string title = section.DisplayName +
                        (DevMode.IsLoadedDevMod(section.ModName) ? "  <size=70%><color=#4d5d73><b>DEV</b></color></size>" : "") +
                        (section.GetEnabled() ? "" : "  <size=70%><i>(" + S.Disabled + ")</i></size>");
                    Button button = Ui.Button(list, title, active ? Palette.Gold : new Color(0, 0, 0, 0),
                        active ? Palette.PaperLight : Palette.Ink, 18f, () =>
                    {
                        // Stored under the current chapter so the choice is kept when the player
                        // comes back to it.
                        _selectedByChapter[Current.Id] = section.ModName;
                        RebuildLeft();
                        RebuildRight();
                    });
                    button.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.Left;
                    Ui.Layout(button, 32f, -1, -1);
                }
            }

            // The quote and footer close every kind of left page.
            Ui.Text(_left, chapter.Quote, 17f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.Center);
            Ui.Text(_left, S.Footer, 13f, Palette.PaperDark, FontStyles.Italic, TextAlignmentOptions.Center);
        }

        /// <summary>Natives first, then the mod's own roles, then the secondary ones.</summary>
        private const int GroupNative = 0, GroupPrimary = 1, GroupSecondary = 2;

        /// <summary>
        /// Orders sections as native (0), primary role or plain mod (1), then secondary role (2). A
        /// native section stays native even if it is also a role.
        /// </summary>
        private static int GroupOf(ModConfigSection s) =>
            s.Group == "native" ? GroupNative :
            IsSecondaryRole(s) ? GroupSecondary : GroupPrimary;

        /// <summary>
        /// True only when RoleKey parses as an ExtendedRole whose numeric value is a key of the
        /// secondary definitions.
        /// </summary>
        private static bool IsSecondaryRole(ModConfigSection s) =>
            s.RoleKey != null && Enum.TryParse(s.RoleKey, out ExtendedRole role)
            && ExtendedRoles.SecondaryDefinitions().ContainsKey((int)role);

        /// <summary>
        /// Clears the right page and its refreshers, records the read-only state it is built under,
        /// then hands over to the builder for the current kind of page.
        /// </summary>
        private void RebuildRight()
        {
            Ui.Clear(_right);
            _refreshers.Clear();
            _councilSignature = null;           // set again only when the council's page is built
            _shownReadOnly = ReadOnly;

            if (Current.IsSummary)
            {
                BuildSummary();
            }
            else if (Current.IsCouncil)
            {
                BuildCouncil();
            }
            else if (Current.IsPresets)
            {
                BuildPresets();
            }
            else if (Current.IsAppearance)
            {
                BuildAppearance();
            }
            else if (Current.IsKeys)
            {
                BuildKeys();
            }
            else
            {
                BuildModPage(SelectedSection());
            }
        }

        /// <summary>
        /// Writes the kicker "number · TAB" in capitals, then the page title. Special pages use a
        /// star in place of the chapter number.
        /// </summary>
        private void Header(string title)
        {
            TextMeshProUGUI kicker = Ui.Text(_right,
                (Current.IsAppearance || Current.IsKeys ? "✦" : S.Chapter + " " + Ui.Roman(_chapter + 1)) + " · " + Current.Tab.ToUpperInvariant(),
                14f, Palette.Red, FontStyles.Bold);
            kicker.characterSpacing = 8f;
            Ui.Text(_right, title, 34f, Palette.Ink, FontStyles.Bold);
        }

        /// <summary>
        /// Says who can change the values on this page, and shows any conflict between mods.
        /// </summary>
        private void Banner()
        {
            string text; Color color;
            if (ReadOnly)          { text = S.ReadOnly;           color = Palette.Gold; }
            else if (IsHost)       { text = S.BannerHost;         color = Palette.Green; }
            else if (ModProposals.IsAvailable) { text = S.BannerPlayer; color = Palette.Blue; }
            else                   { text = S.BannerReadOnly;     color = Palette.PaperDark; }

            Image banner = Ui.Panel(_right, "Banner", color);
            Ui.Fill(Ui.Text(banner.transform, text, 16f, Palette.PaperLight,
                FontStyles.Normal, TextAlignmentOptions.Left).rectTransform, 12, 12, 4, 4);
            Ui.Layout(banner, 34f, -1, -1);

            // Conflicts between mods are shown to everybody.
            IReadOnlyList<string> conflicts = HookPipeline.ConflictMessages;
            if (conflicts.Count > 0)
            {
                Image alert = Ui.Panel(_right, "Conflicts", Palette.Red);
                Ui.Fill(Ui.Text(alert.transform, S.Error + " — " + string.Join("\n", conflicts.ToArray()),
                    14f, Palette.PaperLight, FontStyles.Normal, TextAlignmentOptions.TopLeft).rectTransform,
                    12, 12, 4, 4);
                // The height grows with the number of messages: 10 plus 20 each, so three
                // conflicts give 70.
                Ui.Layout(alert, 10f + 20f * conflicts.Count, -1, -1);
            }
        }

        /// <summary>
        /// Builds one mod's settings page: header, role tag, description, banner, a row per
        /// setting, the wiki text, and the proposal bar for players. A null section gives a blank
        /// page.
        /// </summary>
        private void BuildModPage(ModConfigSection section)
        {
            if (section == null)
            {
                Header(S.BlankPage);
                Ui.Text(_right, S.NoModHere, 18f, Palette.InkSoft, FontStyles.Italic);
                return;
            }

            bool dev = DevMode.IsLoadedDevMod(section.ModName);
            Header(section.DisplayName + (dev ? "  <size=55%><color=#4d5d73>DEV</color></size>" : ""));

            // Says at a glance which of the two kinds of role this is.
            bool hasDescription = !string.IsNullOrEmpty(section.Description);
            if (section.RoleKey != null)
            {
                TextMeshProUGUI tag = Ui.Text(_right,
                    IsSecondaryRole(section) ? S.SecondaryRoleTag : S.PrimaryRoleTag,
                    15f, Palette.Red, FontStyles.Bold);
                tag.characterSpacing = 3f;
            }

            if (hasDescription)
                Ui.Text(_right, section.Description, 18f, Palette.InkSoft, FontStyles.Italic);
            Banner();

            RectTransform area = Ui.Rect(_right, "Settings");
            Ui.Layout(area, -1, -1, -1).flexibleHeight = 1f;
            RectTransform list = Ui.Scroll(area, 6f);

            // Info sections have no enabled switch, so only their fields get rows.
            if (!section.IsInfo)
                AddRow(list, section, null);
            foreach (ModConfigField field in section.Fields)
                AddRow(list, section, field);

            Ui.Layout(Ui.Rect(list, "Space"), 10f, -1, -1);
            Ui.Text(list, S.Explanation, 22f, Palette.Red, FontStyles.Bold);
            Ui.Layout(Ui.Panel(list, "Separator", Palette.Gold), 2f, -1, -1);
            string wiki = section.WikiText;
            Ui.Text(list, string.IsNullOrEmpty(wiki) ? S.NoWiki : wiki, 17f, string.IsNullOrEmpty(wiki) ? Palette.InkSoft : Palette.Ink,
                string.IsNullOrEmpty(wiki) ? FontStyles.Italic : FontStyles.Normal);

            // The bar is added before Refresh, so the first refresh already shows or hides it
            // along with every row's value.
            ProposalBar();
            Refresh();
        }

        /// <summary>
        /// Draft key made of the mod name, a NUL character and the label. Describe and SendDraft
        /// split on the first NUL to get the two back.
        /// </summary>
        private static string Key(ModConfigSection section, string label) => section.ModName + "\0" + label;

        /// <summary>A setting, or the mod's own enabled switch (label "Activé").</summary>
        private static string LabelOf(ModConfigField field) => field?.Label ?? "Activé";

        /// <summary>What is actually in force right now.</summary>
        private static float Actual(ModConfigSection section, ModConfigField field) =>
            field != null ? field.GetRaw() : (section.GetEnabled() ? 1f : 0f);

        /// <summary>
        /// A null field stands for the enabled switch, so 0 reads as No and anything else as Yes.
        /// </summary>
        private static string Format(ModConfigField field, float raw) =>
            field != null ? field.Format(raw) : (raw == 0f ? S.No : S.Yes);

        /// <summary>What the panel shows: the draft waiting to be sent, or the real value.</summary>
        private float Shown(ModConfigSection section, ModConfigField field) =>
            !IsHost && _draft.TryGetValue(Key(section, LabelOf(field)), out float draft) ? draft : Actual(section, field);

        /// <summary>
        /// Applies an edit: the host writes the value into the game, a player with proposals
        /// available updates the draft, and anyone else has no effect. Each path ends with a
        /// refresh of the rows.
        /// </summary>
        private void Change(ModConfigSection section, ModConfigField field, float raw)
        {
            // Ignores the callbacks a refresher causes while it sets a slider, and any edit made
            // after reading has begun.
            if (_suppress || ReadOnly) return;

            if (IsHost)
            {
                // The host's enabled switch also redraws the left page, whose list marks disabled
                // mods.
                if (field == null) { section.SetEnabled?.Invoke(raw != 0f); RebuildLeft(); }
                else field.SetRaw(raw);
            }
            else if (ModProposals.IsAvailable)
            {
                // A player's grimoire does not touch the game, it proposes.
                string key = Key(section, LabelOf(field));
                // A value within 0.0001 of what is in force removes the draft entry, so moving a
                // setting back cancels its proposal.
                if (Mathf.Abs(raw - Actual(section, field)) < 0.0001f) _draft.Remove(key);
                else _draft[key] = raw;
            }
            // Without the server part there is no one to judge: the banner explains it.

            Refresh();
        }

        /// <summary>
        /// One setting row: texts on the left, the control fixed at 250 wide on the right, and a
        /// line showing any pending proposal. It registers a refresher for all three.
        /// </summary>
        private void AddRow(RectTransform list, ModConfigSection section, ModConfigField field)
        {
            Image row = Ui.Panel(list, "Row", Palette.Row);
            LayoutGroup layout = Ui.Horizontal(row.gameObject, 12f, TextAnchor.MiddleLeft);
            layout.padding = new RectOffset(10, 10, 8, 8);

            // Text first, control last, so it always sits at the right edge.
            RectTransform texts = Ui.Rect(row.transform, "Texts");
            Ui.Vertical(texts.gameObject, 2f);
            Ui.Layout(texts, -1, -1, 1f);

            Ui.Text(texts, field == null ? S.Enabled : field.Label, 20f, Palette.Ink, FontStyles.Bold);
            string description = field == null ? S.EnabledDescription : field.Description;
            if (!string.IsNullOrEmpty(description))
                Ui.Text(texts, description, 15f, Palette.InkSoft, FontStyles.Normal);

            // Empty at first. The refresher shows it only while a draft for this setting exists.
            TextMeshProUGUI change = Ui.Text(texts, "", 15f, Palette.RedLight, FontStyles.Italic);

            RectTransform control = Ui.Rect(row.transform, "Control");
            Ui.Layout(control, 36f, 250f, 0f);
            // BuildControl returns the closure that redraws the control. The row's refresher calls
            // it first.
            Action refreshControl = BuildControl(control, section, field);

            _refreshers.Add(() =>
            {
                refreshControl();

                // Only non-hosts have drafts, so the host never sees a proposed line.
                bool pending = !IsHost && _draft.TryGetValue(Key(section, LabelOf(field)), out float raw);
                change.gameObject.SetActive(pending);
                if (pending)
                {
                    _draft.TryGetValue(Key(section, LabelOf(field)), out raw);
                    change.text = S.Proposed + " : " + Format(field, raw) + "   (" + S.Current + " : "
                        + Format(field, Actual(section, field)) + ")";
                }
            });
        }

        /// <summary>
        /// Creates the control for the field's type and returns a refresher for it. Every control
        /// reads through Shown, so a player sees their draft and the host sees the live value.
        /// </summary>
        private Action BuildControl(RectTransform control, ModConfigSection section, ModConfigField field)
        {
            // A null field is the enabled switch, which is drawn as a Bool toggle.
            ModConfigFieldType type = field?.Type ?? ModConfigFieldType.Bool;
            // The control accepts input only outside read-only mode, and only for the host or when
            // proposals can be made.
            bool allowed = !ReadOnly && (IsHost || ModProposals.IsAvailable);

            switch (type)
            {
                case ModConfigFieldType.Bool:
                {
                    Button button;
                    Image image;
                    TextMeshProUGUI text;

                    button = Ui.Button(control, "", Palette.Green, Palette.PaperLight, 18f,
                        () => Change(section, field, Shown(section, field) == 0f ? 1f : 0f));
                    Ui.Place(button.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(1, 1), new Vector2(-120f, 0), Vector2.zero);
                    button.interactable = allowed;

                    image = button.GetComponent<Image>();
                    text = button.GetComponentInChildren<TextMeshProUGUI>();

                    return () =>
                    {
                        bool on = Shown(section, field) != 0f;
                        text.text = on ? S.Yes : S.No;
                        image.color = on ? Palette.Green : Palette.RedLight;
                    };
                }
                case ModConfigFieldType.Choice:
                {
                    // The number of options for wrapping. It is 1 when there are none, so the
                    // modulo never divides by zero.
                    int count = field.Options?.Length ?? 1;
                    RectTransform group = Ui.Fill(Ui.Rect(control, "Choice"), 0, 0, 0, 0);
                    Ui.Horizontal(group.gameObject, 4f, TextAnchor.MiddleRight);

                    Button previous = Ui.Button(group, "<", Palette.LeatherDark, Palette.PaperLight, 18f,
                        () => Change(section, field, ((int)Shown(section, field) + count - 1) % count));
                    Ui.Layout(previous, 34f, 34f, -1);
                    previous.interactable = allowed;

                    TextMeshProUGUI value = Ui.Text(group, "", 17f, Palette.Ink, FontStyles.Bold,
                        TextAlignmentOptions.Center);
                    Ui.Layout(value, 34f, 170f, -1);

                    Button next = Ui.Button(group, ">", Palette.LeatherDark, Palette.PaperLight, 18f,
                        () => Change(section, field, ((int)Shown(section, field) + 1) % count));
                    Ui.Layout(next, 34f, 34f, -1);
                    next.interactable = allowed;

                    return () => value.text = field.Format(Shown(section, field));
                }
                default:
                {
                    // Only Int fields pass true for the slider's resettable argument.
                    bool resettable = type == ModConfigFieldType.Int;
                    RectTransform group = Ui.Fill(Ui.Rect(control, "Range"), 0, 0, 0, 0);
                    Ui.Horizontal(group.gameObject, 8f, TextAnchor.MiddleRight);

                    TextMeshProUGUI value;
                    Slider slider = Ui.Slider(group, field.Min, field.Max, resettable,
                        v =>
                        {
                            Change(section, field, v);
                        });

                    value = Ui.Text(group, "", 17f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.Right);
                    Ui.Layout(slider, 30f, 180f, -1);
                    Ui.Layout(value, 30f, 56f, -1);

                    slider.interactable = allowed;

                    return () =>
                    {
                        // The value shown must be the one that would be proposed.
                        float raw = Shown(section, field);
                        value.text = field.Format(raw);

                        // Never take the handle away while it is being dragged.
                        if (Input.GetMouseButton(0)
                            && (Mathf.Abs(slider.value - raw) <= 0.0001f || IsDragging(slider)))
                        {
                            return;
                        }
                        // The value is written under _suppress, so the slider's callback does not
                        // call Change with the value just read.
                        _suppress = true;
                        slider.value = raw;
                        _suppress = false;
                    };
                }
            }
        }

        /// <summary>True only on the slider the player is holding, not on the page it lives on.</summary>
        private static bool IsDragging(Slider slider) =>
            Input.GetMouseButton(0)
            && EventSystem.current != null
            && EventSystem.current.currentSelectedGameObject == slider.gameObject;

        /// <summary>The changes waiting to be sent, and the button to send them.</summary>
        private void ProposalBar()
        {
            // The host applies without asking; without the server part there is nobody to ask.
            if (IsHost || !ModProposals.IsAvailable || ReadOnly) return;

            // The bar lists the drafted changes and has Cancel and Send buttons. Its refresher
            // hides it while the draft is empty.
            Image bar = Ui.Panel(_right, "ProposalBar", Palette.PaperLight);
            Ui.Vertical(bar.gameObject, 4f, new RectOffset(14, 14, 10, 10));
            Ui.Text(bar.transform, S.ProposedChange, 18f, Palette.Red, FontStyles.Bold);

            TextMeshProUGUI summary = Ui.Text(bar.transform, "", 15f, Palette.InkSoft);

            RectTransform buttons = Ui.Rect(bar.transform, "Buttons");
            Ui.Horizontal(buttons.gameObject, 8f, TextAnchor.MiddleRight);
            Ui.Layout(buttons, 36f, -1, -1);
            Ui.Layout(Ui.Button(buttons, S.Cancel, Palette.PaperDark, Palette.PaperLight, 16f,
                () => { _draft.Clear(); Refresh(); }), 34f, 130f, -1);
            Ui.Layout(Ui.Button(buttons, S.SendToHost, Palette.Red, Palette.PaperLight, 16f, SendDraft),
                34f, 190f, -1);

            _refreshers.Add(() =>
            {
                // Hidden while there is nothing to send.
                bar.gameObject.SetActive(_draft.Count > 0);
                if (_draft.Count == 0) return;

                var lines = new List<string>();
                foreach (KeyValuePair<string, float> change in _draft)
                    lines.Add("• " + Describe(change.Key, change.Value));

                // More than four changes are cut to three lines plus a count of the rest. For
                // example, six changes show three and then AndMore(3).
                if (lines.Count > 4) lines = lines.Take(3).Concat(new[] { "• " + S.AndMore(lines.Count - 3) }).ToList();
                summary.text = string.Join("\n", lines);
            });
        }

        /// <summary>Names a draft key as "Mod · label : value → value", labels included.</summary>
        private static string Describe(string key, float raw)
        {
            int split = key.IndexOf('\0');
            string mod = key.Substring(0, split), label = key.Substring(split + 1);
            ModConfigSection section = ModConfigRegistry.Sections.FirstOrDefault(s => s.ModName == mod);
            ModConfigField field = section?.Fields.FirstOrDefault(f => f.Label == label);
            // When the mod is no longer registered, the current value is shown as 0 and the mod's
            // raw name stands in for its display name.
            float current = section == null ? 0f : Actual(section, field);
            return (section?.DisplayName ?? mod) + " · " + label + " : " + Format(field, current) + " → " + Format(field, raw);
        }

        /// <summary>
        /// Submits each drafted change with the value currently in force as its old value, then
        /// empties the draft. Entries whose mod is no longer registered are skipped.
        /// </summary>
        private void SendDraft()
        {
            foreach (KeyValuePair<string, float> change in _draft)
            {
                int split = change.Key.IndexOf('\0');
                string mod = change.Key.Substring(0, split), label = change.Key.Substring(split + 1);
                ModConfigSection section = ModConfigRegistry.Sections.FirstOrDefault(s => s.ModName == mod);
                if (section == null) continue;

                // When no field matches the label, field stays null and Actual reads the mod's
                // enabled state, which is how the enabled switch's drafts are sent.
                ModConfigField field = section.Fields.FirstOrDefault(f => f.Label == label);
                ModProposals.Submit(mod, label, Actual(section, field), change.Value);
            }

            LycansMods.Shared.Log.Info("[Grimoire] " + _draft.Count + " proposition(s) envoyée(s) au Conseil.");
            _draft.Clear();
            Refresh();
        }

        // --- The presets' page ---

        private void BuildPresets()
        {
            Header(S.GamePresets);
            Banner();

            Ui.Text(_right, S.SaveCurrent, 20f, Palette.Ink, FontStyles.Bold);

            RectTransform row = Ui.Rect(_right, "SaveRow");
            Ui.Horizontal(row.gameObject, 8f, TextAnchor.MiddleLeft);
            Ui.Layout(row, 38f, -1, -1);
            TMP_InputField input = Ui.Input(row, S.PresetName, 40);
            Ui.Layout(input, 36f, -1, 1f);
            Ui.Layout(Ui.Button(row, S.Save, Palette.Green, Palette.PaperLight, 16f, () =>
            {
                // A blank or whitespace-only name saves nothing.
                if (string.IsNullOrWhiteSpace(input.text)) return;
                Preset saved = Presets.Save(input.text);
                // Selects the preset under the name Save returns, so both pages show the new
                // entry.
                _selectedPreset = saved.name;
                _presetMessage = S.Saved(saved.name);
                RebuildLeft();
                RebuildRight();
            }), 36f, 150f, -1);

            if (!string.IsNullOrEmpty(_presetMessage))
                Ui.Text(_right, _presetMessage, 15f, Palette.Green, FontStyles.Italic);

            Ui.Layout(Ui.Rect(_right, "Space"), 6f, -1, -1);

            Preset preset = Presets.All().FirstOrDefault(p => p.name == _selectedPreset);
            if (preset == null)
            {
                Ui.Text(_right, S.ChoosePreset, 18f, Palette.InkSoft, FontStyles.Italic);
                Ui.Layout(Ui.Rect(_right, "Flex"), -1, -1, -1).flexibleHeight = 1f;
                return;
            }

            Ui.Text(_right, preset.BuiltIn ? S.Vanilla : preset.name, 22f, Palette.Ink, FontStyles.Bold);
            // Counts the mods the preset enables out of all the mods it records.
            int enabled = preset.mods.Count(m => m.enabled), total = preset.mods.Count;
            Ui.Text(_right, S.ModsEnabled(enabled, total) +
                (preset.date != null ? "  ·  " + preset.date : ""),
                15f, Palette.InkSoft);

            // The differences between the preset and the current settings. The same list fills the
            // lines below and the message after Propose all.
            List<PresetChange> changes = Presets.Changes(preset);
            Ui.Text(_right, S.Differences(changes.Count), 16f, Palette.Ink);

            RectTransform area = Ui.Rect(_right, "Changes");
            Ui.Layout(area, -1, -1, -1).flexibleHeight = 1f;
            RectTransform list = Ui.Scroll(area, 2f);
            foreach (PresetChange change in changes)
            {
                string label = change.Section.DisplayName + " · " +
                    (change.Field == null ? S.Enabled : change.Field.Label);
                Ui.Text(list, "• " + label + " : " + Format(change.Field, change.Current) + " → " + Format(change.Field, change.Target),
                    15f, Palette.InkSoft);
            }

            RectTransform buttons = Ui.Rect(_right, "Buttons");
            Ui.Horizontal(buttons.gameObject, 8f, TextAnchor.MiddleRight);
            Ui.Layout(buttons, 38f, -1, -1);

            // Built-in presets cannot be deleted, so they get no Delete button.
            if (!preset.BuiltIn)
                Ui.Layout(Ui.Button(buttons, S.Delete, Palette.PaperDark, Palette.PaperLight, 15f, () =>
                {
                    Presets.Delete(preset);
                    _selectedPreset = null;
                    _presetMessage = null;
                    RebuildLeft();
                    RebuildRight();
                }), 36f, 130f, -1);

            // Loading is the host's to do: on a client it would only drift away from the host's game.
            if (!ReadOnly)
            {
                if (IsHost)
                {
                    // The host applies the preset at once, and the count that Apply returns goes
                    // into the feedback line.
                    Ui.Layout(Ui.Button(buttons, S.Load, Palette.Red, Palette.PaperLight, 16f, () =>
                    {
                        _presetMessage = S.Loaded(Presets.Apply(preset));
                        RebuildLeft();
                        RebuildRight();
                    }), 36f, 160f, -1);
                }
                else
                {
                    Ui.Text(_right, S.HostOnlyLoad, 14f, Palette.InkSoft, FontStyles.Italic);
                    if (ModProposals.IsAvailable)
                        Ui.Layout(Ui.Button(buttons, S.ProposeAll, Palette.Blue, Palette.PaperLight, 15f, () =>
                        {
                            // Each difference is put into the draft as a proposal. The player then
                            // sends them with the proposal bar like any other change.
                            foreach (PresetChange change in Presets.Changes(preset))
                                _draft[Key(change.Section, LabelOf(change.Field))] = change.Target;
                            _presetMessage = S.Loaded(changes.Count);
                            RebuildRight();
                        }), 36f, 240f, -1);
                }
            }

            ProposalBar();
            Refresh();
        }

        // --- The council's page ---

        /// <summary>
        /// What has been put forward and what became of it. Read on the page itself, because the
        /// council's state changes without the player touching anything.
        /// </summary>
        private void BuildCouncil()
        {
            Header(S.VillageCouncil);
            Banner();

            RectTransform area = Ui.Rect(_right, "Proposals");
            Ui.Layout(area, -1, -1, -1).flexibleHeight = 1f;
            RectTransform list = Ui.Scroll(area, 8f);

            if (!ModProposals.IsAvailable)
            {
                Ui.Text(list, S.CouncilMissing, 18f, Palette.InkSoft, FontStyles.Italic);
                return;
            }

            IReadOnlyList<ProposalSlot> slots = ModProposals.List();
            // Remembered so the page is only rebuilt when something changes, never under a hand.
            _councilSignature = Signature(slots);

            if (slots.Count == 0)
            {
                Ui.Text(list, S.NoProposal, 18f, Palette.InkSoft, FontStyles.Italic);
                return;
            }
            // -1 when there is no local player, which hides the vote buttons on every card.
            int local = PlayerController.Local != null ? PlayerController.Local.Ref.PlayerId : -1;
            foreach (ProposalSlot slot in slots) ProposalCard(list, slot, local);
        }

        /// <summary>
        /// A card naming the setting, its state in words and colour, the author and the old and new
        /// values, and the buttons that suit the state and the player's role.
        /// </summary>
        private void ProposalCard(RectTransform list, ProposalSlot slot, int localPlayerId)
        {
            Image card = Ui.Panel(list, "Proposal", Palette.Row);
            Ui.Vertical(card.gameObject, 4f, new RectOffset(12, 12, 10, 10));

            ModConfigSection section = ModConfigRegistry.Sections.FirstOrDefault(
                s => s.ModName == slot.ModName);
            // When the mod or the label is not found, field is null and the values are formatted
            // as Yes/No.
            ModConfigField field = section?.Fields.FirstOrDefault(f => f.Label == slot.FieldLabel);
            string what = (section?.DisplayName ?? slot.ModName) + " · " + slot.FieldLabel;
            Ui.Text(card.transform, what, 19f, Palette.Ink, FontStyles.Bold);

            // The state in words, and the numbers in their own terms (the same formatter as the
            // sliders: a percentage stays a percentage for the council).
            string state; Color stateColor;
            switch (slot.Status)
            {
                case ProposalStatus.PendingHost: state = S.PendingHost; stateColor = Palette.Gold; break;
                case ProposalStatus.Voting:      state = S.Voting;      stateColor = Palette.Blue; break;
                case ProposalStatus.Accepted:    state = S.Accepted;    stateColor = Palette.Green; break;
                case ProposalStatus.Rejected:    state = S.Rejected;    stateColor = Palette.RedLight; break;
                default:                         state = slot.Status.ToString(); stateColor = Palette.InkSoft; break;
            }
            Ui.Text(card.transform, state, 15f, stateColor, FontStyles.Bold);

            Ui.Text(card.transform, S.ProposedBy + " " + PlayerName(slot.AuthorPlayerId)
                + " : " + Format(field, slot.OldValueRaw) + " → " + Format(field, slot.NewValueRaw),
                16f, Palette.InkSoft);

            RectTransform buttons = Ui.Rect(card.transform, "Buttons");
            Ui.Horizontal(buttons.gameObject, 8f, TextAnchor.MiddleRight);
            Ui.Layout(buttons, 34f, -1, -1);

            switch (slot.Status)
            {
                case ProposalStatus.PendingHost:
                    // Only the host may reject a pending proposal or open a vote on it. Others see
                    // no buttons.
                    if (IsHost)
                    {
                        Ui.Layout(Ui.Button(buttons, S.Reject, Palette.PaperDark, Palette.PaperLight, 15f,
                            () => ModProposals.HostDecide(slot.Index, false)), 32f, 120f, -1);
                        Ui.Layout(Ui.Button(buttons, S.OpenVote, Palette.Green, Palette.PaperLight, 15f,
                            () => ModProposals.HostDecide(slot.Index, true)), 32f, 160f, -1);
                    }
                    else
                        buttons.gameObject.SetActive(false);
                    break;
                case ProposalStatus.Voting:
                    // The tally takes the flexible width, which pushes the vote buttons to the
                    // right.
                    TextMeshProUGUI tally = Ui.Text(buttons, S.Votes(slot.VotesFor, slot.VotesAgainst),
                        16f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.Left);
                    Ui.Layout(tally, 32f, -1, 1f);
                    // Vote buttons appear only when there is a local player. The host may also
                    // close the vote.
                    if (localPlayerId >= 0)
                    {
                        Ui.Layout(Ui.Button(buttons, S.For, Palette.Green, Palette.PaperLight, 15f,
                            () => ModProposals.Vote(slot.Index, true)), 32f, 90f, -1);
                        Ui.Layout(Ui.Button(buttons, S.Against, Palette.RedLight, Palette.PaperLight, 15f,
                            () => ModProposals.Vote(slot.Index, false)), 32f, 90f, -1);
                    }
                    if (IsHost)
                        Ui.Layout(Ui.Button(buttons, S.CloseVote, Palette.Red, Palette.PaperLight, 15f,
                            () => ModProposals.HostCloseVote(slot.Index)), 32f, 150f, -1);
                    break;
                default:
                    // Decided proposals get a line of their own, not a dead row of buttons.
                    buttons.gameObject.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// Looks up the username of the first registered player with this id. When the lookup is
        /// not ready or no player matches, a generic label built from the id is used.
        /// </summary>
        private static string PlayerName(int playerId)
        {
            string name = null;
            if (PlayerLookup.Ready)
                PlayerRegistry.ForEach(p => { if (name == null && p != null && p.Ref.PlayerId == playerId) name = p.PlayerData.Username.ToString(); });

            return name ?? S.Player(playerId);
        }

        /// <summary>What identifies a page of proposals: its slots and where each of them is.</summary>
        private static string Signature(IReadOnlyList<ProposalSlot> slots) =>
            string.Join("|", slots.Select(s => s.Index + ":" + (int)s.Status + ":" + s.VotesFor + ":" + s.VotesAgainst).ToArray());

        /// <summary>
        /// Runs over a copy because a refresher can change _refreshers, for example by rebuilding
        /// the page, and changing a List while iterating over it throws.
        /// </summary>
        private void Refresh()
        {
            foreach (Action refresher in _refreshers.ToArray()) refresher();
        }

        /// <summary>
        /// Unity runs this only while the overlay is active. Every 0.25 s it updates the council
        /// tab's count, then rebuilds or refreshes the right page unless the mouse button is held.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;

            // The council's tab counts the proposals waiting on this player.
            int waiting = 0;
            if (ModProposals.IsAvailable)
                foreach (ProposalSlot slot in ModProposals.List())
                    if (slot.Status == ProposalStatus.Voting
                        || (slot.Status == ProposalStatus.PendingHost && IsHost)) waiting++;

            int index = Array.FindIndex(Chapter.All, c => c.IsCouncil);
            // The count is added to the tab's label, and removed again once nothing is waiting.
            _tabTexts[index].text = waiting > 0 ? Chapter.All[index].Tab + " (" + waiting + ")" : Chapter.All[index].Tab;

            if (Input.GetMouseButton(0)) return; // never rebuild under the mouse's hand

            // Leaving (or returning to) the selection switches every page between editing and reading.
            if (ReadOnly != _shownReadOnly)
            {
                // A switch into or out of read-only mode rebuilds the right page, so every control
                // is created with the right interactable state.
                RebuildRight();
                return;
            }

            // On the council's page the whole of it is rebuilt when something changes;
            // elsewhere the existing rows just read the current values again.
            if (Current.IsCouncil)
            {
                // The council page is rebuilt only when the signature differs, meaning a slot,
                // status or vote count changed. An unchanged council is left as it is.
                if (ModProposals.IsAvailable && Signature(ModProposals.List()) != _councilSignature)
                    RebuildRight();
            }
            else
                Refresh();
        }
    }
}
