/*
 * Draws a full-screen overlay shaped like an open book, with chapter tabs on top and navigation
 * buttons below. The left page shows chapter text and a mod or preset list, and the right page
 * shows a summary, the preset manager, the council of proposals, or the settings of the chosen
 * mod. The host writes settings straight into the mod config. Other players fill a local draft
 * that is sent through ModProposals, and outside the pregame every control is read-only. Page
 * contents are cleared and rebuilt on each navigation, while closures in _refreshers update values
 * in place, and Update polls four times a second to keep them current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LycansMod.Grimoire
{
    // Le grimoire : un livre ouvert qui présente et règle les mods, chapitre par chapitre.
    internal sealed class GrimoireView : MonoBehaviour
    {
        /// <summary>
        /// Persisted index of the last open chapter. It may be null, so every read and write checks
        /// it first, and Create clamps it because a stored value can be out of range for
        /// Chapter.All.
        /// </summary>
        public static ConfigEntry<int> LastChapter;

        /// <summary>
        /// Book size in reference-resolution units. The canvas scaler maps 1920x1080 to the real
        /// screen, so the book keeps its proportions at any resolution.
        /// </summary>
        private const float BookWidth = 1300f;
        private const float BookHeight = 770f;

        /// <summary>
        /// Filled by Build in Chapter.All order, so index i in this list and in _tabTexts belongs
        /// to Chapter.All[i]. ShowChapter and Update rely on that pairing.
        /// </summary>
        private readonly List<Image> _tabImages = new List<Image>();
        private readonly List<TextMeshProUGUI> _tabTexts = new List<TextMeshProUGUI>();
        /// <summary>
        /// The two pages. Each has a vertical layout group, so whatever RebuildLeft and
        /// RebuildRight add stacks from the top in the order it is added.
        /// </summary>
        private RectTransform _left, _right;
        /// <summary>
        /// Kept so ShowChapter can rewrite the button labels after a language change without
        /// rebuilding the frame.
        /// </summary>
        private TextMeshProUGUI _navPrevious, _navNext, _navClose, _navLanguage;
        /// <summary>
        /// Index into Chapter.All, read through Current. The navigation buttons change it modulo
        /// the chapter count so it wraps at both ends.
        /// </summary>
        private int _chapter;
        /// <summary>
        /// Unscaled time before which Update does nothing, which throttles it to one pass every
        /// 0.25 seconds.
        /// </summary>
        private float _nextRefresh;

        // Changements préparés par le joueur, pas encore envoyés au Conseil.
        private readonly Dictionary<string, float> _draft = new Dictionary<string, float>();
        // Mod sélectionné à l'écran, par onglet : chaque onglet a son menu de gauche.
        private readonly Dictionary<string, string> _selectedByChapter = new Dictionary<string, string>();
        // Tout ce qui doit se recalculer quand le brouillon ou la table changent.
        private readonly List<Action> _refreshers = new List<Action>();
        /// <summary>
        /// Signature of the proposal list at the last council build. RebuildRight resets it to
        /// null, and Update rebuilds the council page only when a fresh signature differs from it.
        /// </summary>
        private string _councilSignature;
        /// <summary>
        /// Name of the preset highlighted on the Presets chapter, shared by the left list and the
        /// right detail. RebuildLeft replaces a null or vanished name with the first preset before
        /// BuildPresets reads it.
        /// </summary>
        private string _selectedPreset;
        /// <summary>
        /// Feedback line under the save row on the Presets page. It survives rebuilds and is
        /// cleared only by deleting a preset.
        /// </summary>
        private string _presetMessage;
        /// <summary>
        /// True while code sets a slider value. Slider callbacks and Change ignore input during
        /// that time, so a programmatic update is never treated as a player edit.
        /// </summary>
        private bool _suppress;
        /// <summary>
        /// Value of ReadOnly when the right page was last built. Update compares it with the live
        /// value and rebuilds when the game enters or leaves the pregame, so the controls'
        /// interactable state follows.
        /// </summary>
        private bool _shownReadOnly;

        /// <summary>
        /// Counts as host only when a game manager and a runner exist and the runner is the server.
        /// Without a runner this is false.
        /// </summary>
        private static bool IsHost => GameManager.Instance?.Runner?.IsServer ?? false;

        /// <summary>
        /// Every game state except the pregame makes the grimoire read-only, so settings can be
        /// changed only in the lobby.
        /// </summary>
        private static bool ReadOnly => GameManager.LocalGameState != GameState.EGameState.Pregame;

        private Chapter Current => Chapter.All[_chapter];

        public static GrimoireView Create()
        {
            GameObject go = new GameObject("LycansGrimoire");
            // The object survives scene loads, so the draft, the per-chapter selections and the
            // chosen preset last across scenes.
            DontDestroyOnLoad(go);

            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases that use a lower
            // order.
            canvas.sortingOrder = 5000;

            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // With 0.5 the scale blends width and height matching, so neither a very wide nor a
            // very tall screen crops the book.
            scaler.matchWidthOrHeight = 0.5f;

            // Without a raycaster on this canvas, the buttons and sliders would receive no pointer
            // events.
            go.AddComponent<GraphicRaycaster>();

            GrimoireView view = go.AddComponent<GrimoireView>();
            // Example: a stored value of 9 with six chapters opens on index 5, and a negative
            // value opens on 0.
            view._chapter = LastChapter != null ? Mathf.Clamp(LastChapter.Value, 0, Chapter.All.Length - 1) : 0;
            view.Build();
            // The view starts hidden, and Update does not run while the object is inactive.
            // Show(true) is the only way this code makes it visible.
            go.SetActive(false);
            return view;
        }

        public bool IsOpen => gameObject.activeSelf;

        public void Show(bool open)
        {
            // Opening an open view or closing a closed one does nothing, so the current page is
            // not rebuilt.
            if (open == IsOpen)
            {
                return;
            }

            if (open)
            {
                // Runs before activation so the first click on the grimoire already has an event
                // system to receive it.
                EnsureEventSystem();
                gameObject.SetActive(true);
                // En partie : on ouvre sur son propre rôle. Sinon, un vote en cours
                // ouvre directement le Conseil.
                if (ReadOnly)
                {
                    OpenOnOwnRole();
                }
                else if (ModProposals.IsAvailable)
                {
                    if (ModProposals.List().Any(p => p.Status == ProposalStatus.Voting))
                    {
                        // A vote in progress overrides the remembered chapter and jumps to the
                        // council chapter.
                        _chapter = Array.FindIndex(Chapter.All, c => c.IsCouncil);
                    }
                }

                // Always rebuilds both pages, even on the same chapter, because settings, presets
                // or proposals may have changed while the view was hidden.
                ShowChapter(_chapter);
            }
            else
            {
                // Closing only deactivates the object, so the draft and selections are still there
                // when it is opened again.
                gameObject.SetActive(false);
            }
        }

        private static void EnsureEventSystem()
        {
            // Creates an event system only if none is current and none can be found, so an
            // existing one is not duplicated.
            if (EventSystem.current != null || FindObjectOfType<EventSystem>() != null)
            {
                return;
            }

            GameObject go = new GameObject("LycansGrimoireEventSystem");
            DontDestroyOnLoad(go);
            go.AddComponent<EventSystem>();
            // The standalone input module feeds mouse and keyboard input to the new event system.
            go.AddComponent<StandaloneInputModule>();
        }

        private void Build()
        {
            // Builds only the static frame: backdrop, cover, pages, spine, tabs and navigation.
            // Page contents come later from ShowChapter.
            RectTransform root = (RectTransform)transform;

            Ui.Fill(Ui.Panel(root, "Night", Palette.Night, true).rectTransform, 0f, 0f, 0f, 0f);

            RectTransform book = Ui.Center(Ui.Rect(root, "Book"), BookWidth, BookHeight, 0f, -10f);
            // Negative insets make the cover extend 22 units past the book rectangle, and the
            // darker edge 8 units, which draws a layered border behind the pages.
            Ui.Fill(Ui.Panel(book, "Leather", Palette.Leather).rectTransform, -22f, -22f, -22f, -22f);
            Ui.Fill(Ui.Panel(book, "LeatherEdge", Palette.LeatherDark).rectTransform, -8f, -8f, -8f, -8f);

            // The anchors split the book at half its width, so each page takes exactly one half
            // whatever the book size.
            _left = Ui.Place(Ui.Panel(book, "PageLeft", Palette.PageLeft).rectTransform,
                new Vector2(0f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, 0f), Vector2.zero);
            _right = Ui.Place(Ui.Panel(book, "PageRight", Palette.PageRight).rectTransform,
                new Vector2(0.5f, 0f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);

            Ui.Vertical(_left.gameObject, 8f, new RectOffset(55, 52, 44, 30), true);
            Ui.Vertical(_right.gameObject, 8f, new RectOffset(52, 50, 40, 26), true);

            // Added after the pages, so the spine is drawn on top of the seam between them.
            Ui.Center(Ui.Panel(book, "Spine", Palette.Spine).rectTransform, 36f, BookHeight, 0f, 0f);

            // Onglets en signets au-dessus du livre.
            RectTransform tabs = Ui.Place(Ui.Rect(book, "Tabs"), new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(10f, 26f), new Vector2(-10f, 70f));
            Ui.Horizontal(tabs.gameObject, 6f, TextAnchor.LowerLeft);
            for (int i = 0; i < Chapter.All.Length; i++)
            {
                // Copies the loop variable so each tab's click handler captures its own chapter
                // index rather than the final loop value.
                int index = i;
                Button b = Ui.Layout(Ui.Button(tabs, Chapter.All[i].Tab, Palette.LeatherDark, Palette.PaperLight, 19f,
                    () => ShowChapter(index)), 40f, 160f);
                _tabImages.Add(b.GetComponent<Image>());
                _tabTexts.Add(b.GetComponentInChildren<TextMeshProUGUI>());
            }

            // Navigation entre chapitres, fermeture et langue.
            RectTransform nav = Ui.Place(Ui.Rect(book, "Nav"), new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0f, -78f), new Vector2(0f, -32f));
            Ui.Horizontal(nav.gameObject, 14f, TextAnchor.MiddleCenter);
            // Adding the chapter count before the modulo keeps the result non-negative. With six
            // chapters, chapter 0 goes to (0 + 6 - 1) % 6 = 5.
            _navPrevious = Ui.Layout(Ui.Button(nav, "", Palette.LeatherDark, Palette.PaperLight, 18f,
                () => ShowChapter((_chapter + Chapter.All.Length - 1) % Chapter.All.Length)), 42f, 170f).GetComponentInChildren<TextMeshProUGUI>();
            _navClose = Ui.Layout(Ui.Button(nav, "", Palette.Red, Palette.PaperLight, 18f, () => Show(false)), 42f, 140f).GetComponentInChildren<TextMeshProUGUI>();
            // Wraps forward: with six chapters, chapter 5 goes to 0.
            _navNext = Ui.Layout(Ui.Button(nav, "", Palette.LeatherDark, Palette.PaperLight, 18f,
                () => ShowChapter((_chapter + 1) % Chapter.All.Length)), 42f, 170f).GetComponentInChildren<TextMeshProUGUI>();
            // The navigation labels start empty here, and ShowChapter fills them in the current
            // language.
            _navLanguage = Ui.Layout(Ui.Button(nav, "", Palette.Blue, Palette.PaperLight, 16f, CycleLanguage), 42f, 220f).GetComponentInChildren<TextMeshProUGUI>();
        }

        private void ShowChapter(int index)
        {
            // Stores and persists the index, restyles and renames the tabs, rewrites the
            // navigation labels, then rebuilds both pages.
            _chapter = index;
            if (LastChapter != null)
            {
                LastChapter.Value = index;
            }
            for (int i = 0; i < _tabImages.Count; i++)
            {
                _tabImages[i].color = i == index ? Palette.Red : Palette.LeatherDark;
                // Resetting the tab text also removes the pending-count suffix that Update appends
                // to the council tab, until the next Update pass adds it back.
                _tabTexts[i].text = Chapter.All[i].Tab;
            }

            _navPrevious.text = S.Previous;
            _navNext.text = S.Next;
            _navClose.text = S.Close;
            int chosen = Array.IndexOf(Translations.Languages, Translations.Choice);
            // If the chosen language is in the list, its name is shown. Otherwise the choice is
            // auto, and the label shows Auto plus the name of the language actually in use.
            _navLanguage.text = S.Language + " : " + (chosen >= 0 ? Translations.LanguageNames[chosen] : S.Auto + " (" + Translations.LanguageNames[Array.IndexOf(Translations.Languages, Translations.Language)] + ")");
            // Left before right matters on the Presets chapter: RebuildLeft replaces a missing
            // _selectedPreset, and BuildPresets then reads it.
            RebuildLeft();
            RebuildRight();
        }

        // Un joueur ouvre son grimoire sur la page de SON rôle : il voit d'abord
        // ce qui le concerne, sans chercher dans toutes les pages.
        private void OpenOnOwnRole()
        {
            // The summary chapter is the fallback when there is no local player or when no role
            // page matches.
            _chapter = Array.FindIndex(Chapter.All, c => c.IsSummary);
            PlayerController local = PlayerController.Local;
            if (local == null) { return; }

            ExtendedRole extended = ExtendedRoles.Get(local);
            // The extended role comes first, so its page wins over the base role's page.
            // ExtendedRole.None becomes a null key and is skipped.
            string[] keys = { extended == ExtendedRole.None ? null : extended.ToString(), local.Role.ToString() };
            foreach (string key in keys)
            {
                // A section is a role page when its RoleKey equals the role name. The first match
                // in the registry is used.
                ModConfigSection page = key == null ? null : ModConfigRegistry.Sections.FirstOrDefault(s => s.RoleKey == key);
                if (page != null)
                {
                    // Goes through ChapterOf, so a role page with an unknown chapter id is looked
                    // for in the rules chapter.
                    int chapter = Array.FindIndex(Chapter.All, c => c.Id == ChapterOf(page));
                    if (chapter >= 0)
                    {
                        _chapter = chapter;
                        // Preselects that mod on the target chapter, so its settings open on the
                        // right page straight away.
                        _selectedByChapter[Chapter.All[chapter].Id] = page.ModName;
                        return;
                    }
                }
            }
        }

        // Auto d'abord, puis les langues connues.
        private void CycleLanguage()
        {
            // Choice is auto when it is not among the languages, so IndexOf gives -1 and the next
            // index is 0. Example with three languages: auto goes to the first, the first to the
            // second, and the third goes past the end and back to auto.
            int current = Array.IndexOf(Translations.Languages, Translations.Choice) + 1;
            Translations.SetLanguage(current < Translations.Languages.Length ? Translations.Languages[current] : "auto");
            // Re-shows the same chapter so every label is rebuilt in the new language.
            ShowChapter(_chapter);
        }

        private static string ChapterOf(ModConfigSection section)
        {
            // A section whose chapter id is not a known chapter is shown under the rules chapter,
            // so no section is left without a page.
            return ModChapters.All.Contains(section.ChapterId) ? section.ChapterId : "rules";
        }

        // ------------------------------------------------------------------
        // Page de droite selon l'onglet.
        // ------------------------------------------------------------------
        private void BuildSummary()
        {
            // Lists, chapter by chapter, every enabled mod that has a switch, with its current
            // values. Clicking a row opens that mod in its own chapter.
            Header(S.GameRules);
            Banner();

            RectTransform content = Ui.Rect(_right, "Summary");
            LayoutElement grow = Ui.Layout(content, -1f, -1f);
            // Flexible height makes this area take all the height left under the header and
            // banner, so the scroll list fills the page.
            grow.flexibleHeight = 1f;
            RectTransform list = Ui.Scroll(content, 6f);

            int active = 0;
            for (int c = 0; c < Chapter.All.Length; c++)
            {
                Chapter chapter = Chapter.All[c];
                if (!chapter.HoldsMods)
                {
                    continue;
                }

                // Disabled and informational sections are left out, and a chapter with none left
                // gets no title at all.
                List<ModConfigSection> sections = SectionsOf(chapter).Where(s => s.GetEnabled() && !s.IsInfo).ToList();
                if (sections.Count == 0)
                {
                    continue;
                }

                Ui.Text(list, chapter.Title, 20f, Palette.Red, FontStyles.Bold, TextAlignmentOptions.TopLeft);
                // Copies the loop index for the click handler, like the section copy below.
                int chapterIndex = c;
                foreach (ModConfigSection section in sections)
                {
                    ModConfigSection captured = section;
                    Image row = Ui.Panel(list, "Mod", Palette.Row, true);
                    Ui.Vertical(row.gameObject, 2f, new RectOffset(10, 10, 6, 6), true);
                    Ui.Text(row.transform, section.DisplayName + "  <size=75%><color=#9b493d>›</color></size>", 18f, Palette.Ink,
                        FontStyles.Bold, TextAlignmentOptions.TopLeft);

                    // One line of "label : value" pairs joined by dots. A section without fields
                    // gives an empty string, and the row then shows only its name.
                    string values = string.Join("  ·  ", section.Fields.Select(f => f.Label + " : " + f.Format(f.GetRaw())).ToArray());
                    if (values.Length > 0)
                    {
                        Ui.Text(row.transform, values, 14f, Palette.InkSoft, FontStyles.Normal, TextAlignmentOptions.TopLeft);
                    }

                    // The whole row becomes the button, with its background image as the graphic
                    // that reacts to hover and press.
                    Button b = row.gameObject.AddComponent<Button>();
                    b.targetGraphic = row;
                    b.onClick.AddListener(() =>
                    {
                        // Records the selection first, so ShowChapter's rebuild opens this mod's
                        // page instead of that chapter's default.
                        _selectedByChapter[Chapter.All[chapterIndex].Id] = captured.ModName;
                        ShowChapter(chapterIndex);
                    });
                    active++;
                }
            }

            // Counts rows across all chapters, so the empty message appears only when no chapter
            // showed any mod.
            if (active == 0)
            {
                Ui.Text(list, S.NoActive, 18f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.TopLeft);
            }
        }

        private List<ModConfigSection> SectionsOf(Chapter chapter)
        {
            // Rebuilt from the registry on each call and sorted by display name, so lists always
            // reflect the registry as it is now.
            return ModConfigRegistry.Sections.Where(s => ChapterOf(s) == chapter.Id).OrderBy(s => s.DisplayName).ToList();
        }

        // Le mod sélectionné pour cet onglet ; premier de la liste par défaut.
        private ModConfigSection SelectedSection()
        {
            // Returns the mod remembered for the current chapter. It falls back to the first one
            // alphabetically when nothing is stored or the stored mod is no longer in this
            // chapter, and returns null for an empty chapter.
            List<ModConfigSection> sections = SectionsOf(Current);
            if (sections.Count == 0)
            {
                return null;
            }

            string chosen;
            _selectedByChapter.TryGetValue(Current.Id, out chosen);
            return sections.FirstOrDefault(s => s.ModName == chosen) ?? sections[0];
        }

        private void RebuildLeft()
        {
            // The left page is rebuilt from scratch: chapter number, title, separator,
            // description, then one of four bodies chosen by the chapter's kind, and finally the
            // quote and footer.
            Ui.Clear(_left);
            Chapter chapter = Current;

            TextMeshProUGUI kicker = Ui.Text(_left, S.Chapter + " " + Ui.Roman(_chapter + 1), 15f, Palette.Red,
                FontStyles.Bold, TextAlignmentOptions.TopLeft);
            kicker.characterSpacing = 12f;
            Ui.Text(_left, chapter.Title, 46f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            Ui.Layout(Ui.Panel(_left, "Separator", Palette.Gold), 2f, 140f, 0f);
            Ui.Text(_left, chapter.Description, 19f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.TopLeft);

            if (chapter.IsSummary)
            {
                Ui.Layout(Ui.Rect(_left, "Space"), 10f, -1f);
                Ui.Text(_left, S.ActiveMods, 21f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.TopLeft);

                List<string> counts = new List<string>();
                foreach (Chapter c in Chapter.All.Where(c => c.HoldsMods))
                {
                    // Informational sections count neither as active nor in the total, which
                    // matches the summary list on the right page.
                    List<ModConfigSection> sections = SectionsOf(c).Where(s => !s.IsInfo).ToList();
                    if (sections.Count > 0)
                    {
                        // One line per chapter that holds mods, giving how many are enabled out of
                        // how many can be switched, such as 2 of 5.
                        counts.Add("• " + c.Tab + " : <b>" + S.Active(sections.Count(s => s.GetEnabled()), sections.Count) + "</b>");
                    }
                }

                Ui.Text(_left, string.Join("\n", counts.ToArray()), 18f, Palette.InkSoft, FontStyles.Normal, TextAlignmentOptions.TopLeft);
                // A flexible spacer pushes the quote and footer to the bottom of the page.
                Ui.Layout(Ui.Rect(_left, "Flex"), -1f, -1f).flexibleHeight = 1f;
            }
            else if (chapter.IsPresets)
            {
                Ui.Layout(Ui.Rect(_left, "Space"), 10f, -1f);
                Ui.Text(_left, S.SavedPresets, 21f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.TopLeft);

                // Les préréglages passent au-dessus d'un fond plein : ils doivent
                // s'étendre, pas se serrer autour du texte.
                RectTransform grow = Ui.Rect(_left, "Presets");
                Ui.Layout(grow, -1f, -1f).flexibleHeight = 1f;
                RectTransform list = Ui.Scroll(grow, 4f);

                List<Preset> presets = Presets.All();
                // A null selection, or one naming a deleted preset, falls back to the first preset
                // in the list.
                if (_selectedPreset == null || presets.All(p => p.name != _selectedPreset))
                {
                    _selectedPreset = presets[0].name;
                }
                foreach (Preset p in presets)
                {
                    Preset captured = p;
                    bool selected = p.name == _selectedPreset;
                    // A built-in preset shows the vanilla name with a built-in tag. Others show
                    // their own name followed by their date in small italics.
                    string label = (p.BuiltIn ? S.Vanilla : p.name) + (p.BuiltIn ? "  <size=70%><i>(" + S.BuiltIn + ")</i></size>" : "  <size=70%><i>" + p.date + "</i></size>");
                    // Unselected entries get a fully transparent background, so only the selected
                    // one shows the gold highlight.
                    Button button = Ui.Layout(Ui.Button(list, label, selected ? Palette.Gold : new Color(0f, 0f, 0f, 0f),
                        selected ? Palette.PaperLight : Palette.Ink, 18f, () =>
                        {
                            // Rebuilds both pages: the left to move the highlight, the right to
                            // show the chosen preset's details.
                            _selectedPreset = captured.name;
                            RebuildLeft();
                            RebuildRight();
                        }), 32f);
                    button.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.MidlineLeft;
                }
            }
            else if (chapter.IsCouncil)
            {
                Ui.Layout(Ui.Rect(_left, "Space"), 14f, -1f);
                Ui.Text(_left, S.HowItWorks, 21f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.TopLeft);
                Ui.Text(_left, S.CouncilSteps, 18f, Palette.InkSoft, FontStyles.Normal, TextAlignmentOptions.TopLeft);
                Ui.Layout(Ui.Rect(_left, "Flex"), -1f, -1f).flexibleHeight = 1f;
            }
            else
            {
                Ui.Layout(Ui.Rect(_left, "Space"), 10f, -1f);
                Ui.Text(_left, S.Contents, 21f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.TopLeft);

                // La liste passe au-dessus d'un fond plein : elle doit s'étendre
                // jusqu'en bas, pas se serrer autour du premier mod.
                RectTransform grow = Ui.Rect(_left, "Summary");
                Ui.Layout(grow, -1f, -1f).flexibleHeight = 1f;
                RectTransform list = Ui.Scroll(grow, 4f);

                // Looked up once before the loop, and used only to decide which entry gets the
                // highlight.
                ModConfigSection selected = SelectedSection();
                List<ModConfigSection> sections = SectionsOf(chapter);
                if (sections.Count == 0)
                {
                    Ui.Text(list, S.NoModInChapter, 17f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.TopLeft);
                }

                // Les groupes sont montrés dans cet ordre, sous un titre, dans la page
                // « Rôles » ou dès qu'il y a des sections du jeu natif.
                bool byRole = chapter.Id == "roles";
                // Group headings appear only on the roles chapter, or in a chapter that contains
                // native game sections. Elsewhere the list is a plain alphabetical column.
                bool hasSecondary = byRole || sections.Any(s => s.Group == "native");
                int shownGroup = -1;
                // OrderBy is a stable sort, so the alphabetical order from SectionsOf is kept
                // inside each group.
                foreach (ModConfigSection section in sections.OrderBy(GroupOf))
                {
                    ModConfigSection captured = section;
                    int group = GroupOf(section);
                    // The list is sorted by group, so a heading is written once, the first time
                    // each group appears.
                    if (hasSecondary && group != shownGroup)
                    {
                        shownGroup = group;
                        // Group 2 is always titled as secondary roles. Group 0 is titled game
                        // roles on the roles chapter and native elsewhere, and group 1 primary
                        // roles on the roles chapter and modded elsewhere.
                        string title = group == 2 ? S.SecondaryRoles : group == 0 ? (byRole ? S.GameRoles : S.NativeGroup) : (byRole ? S.PrimaryRoles : S.ModdedGroup);
                        TextMeshProUGUI label = Ui.Text(list, title, 16f, Palette.Red, FontStyles.Bold, TextAlignmentOptions.TopLeft);
                        label.characterSpacing = 4f;
                    }

                    bool isSelected = selected != null && section.ModName == selected.ModName;
                    // Adds a DEV tag for a mod loaded in development mode, and a disabled tag when
                    // its switch is off.
                    string label2 = section.DisplayName
                        + (DevMode.IsLoadedDevMod(section.ModName) ? "  <size=70%><color=#4d5d73><b>DEV</b></color></size>" : "")
                        + (section.GetEnabled() ? "" : "  <size=70%><i>(" + S.Disabled + ")</i></size>");
                    Button button = Ui.Layout(Ui.Button(list, label2,
                        isSelected ? Palette.Gold : new Color(0f, 0f, 0f, 0f),
                        isSelected ? Palette.PaperLight : Palette.Ink, 18f, () =>
                        {
                            // Stores the choice under the chapter that is current at click time,
                            // then rebuilds both pages so the highlight and the settings page
                            // follow.
                            _selectedByChapter[Current.Id] = captured.ModName;
                            RebuildLeft();
                            RebuildRight();
                        }), 32f);
                    button.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.MidlineLeft;
                }
            }

            Ui.Text(_left, chapter.Quote, 17f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.Center);
            Ui.Text(_left, S.Footer, 13f, Palette.PaperDark, FontStyles.Italic, TextAlignmentOptions.Center);
        }

        // Le jeu natif d'abord, puis les mods, puis les rôles secondaires.
        private static int GroupOf(ModConfigSection s)
        {
            // Gives 0 for native sections, 2 for secondary roles and 1 for the rest. The same
            // numbers drive the sort order and the heading chosen in RebuildLeft.
            if (s.Group == "native")
            {
                return 0;
            }
            // The secondary-role test runs only for non-native sections, so a native section stays
            // in group 0 whatever its role key.
            return IsSecondaryRole(s) ? 2 : 1;
        }

        private static bool IsSecondaryRole(ModConfigSection s)
        {
            // The role key has to parse as an ExtendedRole name. It is secondary when that enum's
            // integer value is a key of the secondary definitions, and any unknown name gives
            // false.
            return s.RoleKey != null && Enum.TryParse(s.RoleKey, out ExtendedRole role)
                && ExtendedRoles.SecondaryDefinitions().ContainsKey((int)role);
        }

        private void RebuildRight()
        {
            // Clears the page and the old refreshers together. The refreshers point at controls
            // that were just removed, and the builders below register new ones.
            Ui.Clear(_right);
            _refreshers.Clear();
            // Reset so that only a council page built by BuildCouncil sets a signature for Update
            // to compare with.
            _councilSignature = null;
            // Records the read-only state these controls are built for, which Update checks to
            // know when to rebuild.
            _shownReadOnly = ReadOnly;

            if (Current.IsSummary)
            {
                BuildSummary();
                return;
            }

            if (Current.IsCouncil)
            {
                BuildCouncil();
                return;
            }

            if (Current.IsPresets)
            {
                BuildPresets();
                return;
            }

            // Any chapter that is not the summary, the council or the presets is a mod chapter,
            // and it shows the selected mod, or a blank page when the chapter has none.
            BuildModPage(SelectedSection());
        }

        private void Header(string title)
        {
            // The small line above the title combines the chapter word, the Roman chapter number
            // and the tab name in capitals.
            TextMeshProUGUI kicker = Ui.Text(_right, S.Chapter + " " + Ui.Roman(_chapter + 1) + " · " + Current.Tab.ToUpperInvariant(),
                14f, Palette.Red, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            kicker.characterSpacing = 8f;
            Ui.Text(_right, title, 34f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.TopLeft);
        }

        private void Banner()
        {
            string text;
            Color color;
            // The checks run in a fixed order: read-only in game first, then host, then a player
            // who can propose, and otherwise a player who can only read.
            if (ReadOnly)
            {
                text = S.ReadOnly;
                color = Palette.Gold;
            }
            else if (IsHost)
            {
                text = S.BannerHost;
                color = Palette.Green;
            }
            else if (ModProposals.IsAvailable)
            {
                text = S.BannerPlayer;
                color = Palette.Blue;
            }
            else
            {
                text = S.BannerReadOnly;
                color = Palette.PaperDark;
            }

            Image banner = Ui.Panel(_right, "Banner", color);
            TextMeshProUGUI label = Ui.Text(banner.transform, text, 16f, Palette.PaperLight, FontStyles.Normal, TextAlignmentOptions.MidlineLeft);
            Ui.Fill(label.rectTransform, 12f, 12f, 4f, 4f);
            Ui.Layout(banner, 34f, -1f);

            // Hook conflicts are shown on every page that uses the banner, as a red block under
            // it.
            IReadOnlyList<string> conflicts = HookPipeline.ConflictMessages;
            if (conflicts.Count > 0)
            {
                Image warning = Ui.Panel(_right, "Conflicts", Palette.Red);
                TextMeshProUGUI line = Ui.Text(warning.transform, S.Error + " — " + string.Join("\n", conflicts.ToArray()),
                    14f, Palette.PaperLight, FontStyles.Normal, TextAlignmentOptions.TopLeft);
                Ui.Fill(line.rectTransform, 12f, 12f, 4f, 4f);
                // The block grows 20 units per conflict on top of a 10-unit base, so 3 conflicts
                // give a height of 70.
                Ui.Layout(warning, 10f + 20f * conflicts.Count, -1f);
            }
        }

        private void BuildModPage(ModConfigSection section)
        {
            // A null section means the chapter has no mods at all.
            if (section == null)
            {
                Header(S.BlankPage);
                Ui.Text(_right, S.NoModHere, 18f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.TopLeft);
                return;
            }

            // Marque DEV pour un mod chargé en mode développement.
            Header(section.DisplayName + (DevMode.IsLoadedDevMod(section.ModName) ? "  <size=55%><color=#4d5d73>DEV</color></size>" : ""));

            // Only sections tied to a role get a tag, which says whether that role is primary or
            // secondary.
            if (section.RoleKey != null)
            {
                TextMeshProUGUI role = Ui.Text(_right, IsSecondaryRole(section) ? S.SecondaryRoleTag : S.PrimaryRoleTag,
                    15f, Palette.Red, FontStyles.Bold, TextAlignmentOptions.TopLeft);
                role.characterSpacing = 3f;
            }
            if (!string.IsNullOrEmpty(section.Description))
            {
                Ui.Text(_right, section.Description, 18f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.TopLeft);
            }

            Banner();

            // La zone de réglages prend la hauteur restante et défile.
            RectTransform settings = Ui.Rect(_right, "Settings");
            // The settings area takes the height left under the header, description and banner,
            // and scrolls when the rows do not fit.
            Ui.Layout(settings, -1f, -1f).flexibleHeight = 1f;
            RectTransform list = Ui.Scroll(settings, 6f);

            // Les mods d'information n'ont pas d'interrupteur.
            if (!section.IsInfo)
            {
                // A null field stands for the mod's own on/off switch, which all the helpers below
                // treat as a 0 or 1 value.
                AddRow(list, section, null);
            }
            foreach (ModConfigField field in section.Fields)
            {
                AddRow(list, section, field);
            }

            Ui.Layout(Ui.Rect(list, "Space"), 10f, -1f);
            Ui.Text(list, S.Explanation, 22f, Palette.Red, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            Ui.Layout(Ui.Panel(list, "Separator", Palette.Gold), 2f);
            string wiki = section.WikiText;
            Ui.Text(list, string.IsNullOrEmpty(wiki) ? S.NoWiki : wiki, 17f,
                string.IsNullOrEmpty(wiki) ? Palette.InkSoft : Palette.Ink,
                string.IsNullOrEmpty(wiki) ? FontStyles.Italic : FontStyles.Normal, TextAlignmentOptions.TopLeft);

            // The proposal bar comes after the settings so it sits at the bottom of the page.
            // Refresh then runs every refresher once, which fills the controls and hides an empty
            // bar.
            ProposalBar();
            Refresh();
        }

        private static string Key(ModConfigSection section, string label)
        {
            // Draft key made of the mod name and the label, joined by a NUL character. Describe
            // and SendDraft split it at the first NUL to get both parts back.
            return section.ModName + "\u0000" + label;
        }

        private static string LabelOf(ModConfigField field)
        {
            // The on/off switch has no field, so it is keyed under this fixed label. In SendDraft
            // and Describe no field matches it, the field comes back null, and the enabled state
            // is used.
            return field?.Label ?? "Activé";
        }

        private static float Actual(ModConfigSection section, ModConfigField field)
        {
            // The switch maps to 1 when enabled and 0 when disabled, so it can share the draft's
            // float values with real fields.
            return field != null ? field.GetRaw() : (section.GetEnabled() ? 1f : 0f);
        }

        private static string Format(ModConfigField field, float raw)
        {
            // For the switch, 0 prints as No and any other value as Yes.
            return field != null ? field.Format(raw) : (raw == 0f ? S.No : S.Yes);
        }

        private float Shown(ModConfigSection section, ModConfigField field)
        {
            // The host always sees the live value. Other players see their draft value when there
            // is one, and otherwise the live value.
            return IsHost ? Actual(section, field) : (_draft.TryGetValue(Key(section, LabelOf(field)), out float v) ? v : Actual(section, field));
        }

        private void Change(ModConfigSection section, ModConfigField field, float raw)
        {
            // Ignores changes caused by code moving a slider, and every change once the game has
            // left the pregame.
            if (_suppress || ReadOnly)
            {
                return;
            }

            if (IsHost)
            {
                if (field == null)
                {
                    // The switch is applied only if the section provides a setter. The left page
                    // is rebuilt because its list marks disabled mods.
                    section.SetEnabled?.Invoke(raw != 0f);
                    RebuildLeft();
                }
                else
                {
                    // Field changes leave the left page alone, since the mod list shows no field
                    // values.
                    field.SetRaw(raw);
                }
            }
            else if (ModProposals.IsAvailable)
            {
                string key = Key(section, LabelOf(field));
                // Setting a value back to the live one removes the draft entry. Example: live 3,
                // draft 5, then back to 3 leaves no entry. The 0.0001 tolerance absorbs float
                // noise from sliders.
                if (Mathf.Abs(raw - Actual(section, field)) < 0.0001f)
                {
                    _draft.Remove(key);
                }
                else
                {
                    _draft[key] = raw;
                }
            }

            // Without proposals a non-host changes nothing, but the refresh still puts the
            // controls back to the values they should show.
            Refresh();
        }

        // Une ligne de réglage : libellé, contrôle, valeur, proposition en attente.
        private void AddRow(RectTransform list, ModConfigSection section, ModConfigField field)
        {
            // Builds the row and registers a refresher for it. The row changes only through that
            // refresher and is otherwise rebuilt whole with its page.
            Image row = Ui.Panel(list, "Row", Palette.Row);
            HorizontalLayoutGroup group = Ui.Horizontal(row.gameObject, 12f, TextAnchor.MiddleLeft);
            group.padding = new RectOffset(10, 10, 8, 8);

            RectTransform texts = Ui.Rect(row.transform, "Texts");
            Ui.Vertical(texts.gameObject, 2f, null, true);
            // The text column takes all the spare width, while the control keeps a fixed width of
            // 250.
            Ui.Layout(texts, -1f, -1f, 1f);
            Ui.Text(texts, field == null ? S.Enabled : field.Label, 20f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            string description = field == null ? S.EnabledDescription : field.Description;
            if (!string.IsNullOrEmpty(description))
            {
                Ui.Text(texts, description, 15f, Palette.InkSoft, FontStyles.Normal, TextAlignmentOptions.TopLeft);
            }
            // Starts empty. The refresher fills it with the proposed and current values, or hides
            // it when there is no draft entry.
            TextMeshProUGUI change = Ui.Text(texts, "", 15f, Palette.RedLight, FontStyles.Italic, TextAlignmentOptions.TopLeft);

            RectTransform control = Ui.Rect(row.transform, "Control");
            Ui.Layout(control, 36f, 250f, 0f);
            Action refreshControl = BuildControl(control, section, field);

            // Runs the control's own update, then shows the proposed-change line only for a
            // non-host who has a draft entry for this setting.
            _refreshers.Add(() =>
            {
                refreshControl();
                bool holds = !IsHost && _draft.TryGetValue(Key(section, LabelOf(field)), out float draft);
                change.gameObject.SetActive(holds);
                if (holds)
                {
                    _draft.TryGetValue(Key(section, LabelOf(field)), out draft);
                    change.text = S.Proposed + " : " + Format(field, draft) + "   (" + S.Current + " : " + Format(field, Actual(section, field)) + ")";
                }
            });
        }

        // Contrôle adapté au type du réglage.
        private Action BuildControl(RectTransform control, ModConfigSection section, ModConfigField field)
        {
            // The on/off switch has no field and is drawn as a Bool toggle.
            ModConfigFieldType type = field?.Type ?? ModConfigFieldType.Bool;
            // Controls are usable only in the pregame, and only for the host or for a player who
            // can propose changes.
            bool interactable = !ReadOnly && (IsHost || ModProposals.IsAvailable);

            switch (type)
            {
                case ModConfigFieldType.Bool:
                {
                    Button toggle = Ui.Button(control, "", Palette.Green, Palette.PaperLight, 18f,
                        () => Change(section, field, Shown(section, field) != 0f ? 0f : 1f));
                    // Anchored to the right edge and 120 units wide, inside the 250-unit control
                    // area.
                    Ui.Place(toggle.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-120f, 0f), Vector2.zero);
                    toggle.interactable = interactable;
                    Image image = toggle.GetComponent<Image>();
                    TextMeshProUGUI text = toggle.GetComponentInChildren<TextMeshProUGUI>();

                    return () =>
                    {
                        bool on = Shown(section, field) != 0f;
                        text.text = on ? S.Yes : S.No;
                        image.color = on ? Palette.Green : Palette.RedLight;
                    };
                }
                case ModConfigFieldType.Choice:
                {
                    // Falls back to a count of 1 when there are no options, which keeps the modulo
                    // from dividing by zero.
                    int count = field.Options?.Length ?? 1;
                    RectTransform rect = Ui.Fill(Ui.Rect(control, "Choice"), 0f, 0f, 0f, 0f);
                    Ui.Horizontal(rect.gameObject, 4f, TextAnchor.MiddleRight);
                    Button previous = Ui.Layout(Ui.Button(rect, "<", Palette.LeatherDark, Palette.PaperLight, 18f,
                        () => Change(section, field, ((int)Shown(section, field) + count - 1) % count)), 34f, 34f);
                    TextMeshProUGUI value = Ui.Text(rect, "", 17f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.Center);
                    Ui.Layout(value, 34f, 170f);
                    Button next = Ui.Layout(Ui.Button(rect, ">", Palette.LeatherDark, Palette.PaperLight, 18f,
                        () => Change(section, field, ((int)Shown(section, field) + 1) % count)), 34f, 34f);
                    previous.interactable = interactable;
                    next.interactable = interactable;

                    return () => value.text = field.Format(Shown(section, field));
                }
                default:
                {
                    RectTransform rect = Ui.Fill(Ui.Rect(control, "Range"), 0f, 0f, 0f, 0f);
                    Ui.Horizontal(rect.gameObject, 8f, TextAnchor.MiddleRight);
                    // Every other type is drawn as a slider between the field's min and max, with
                    // whole-number steps when the type is Int.
                    Slider slider = Ui.Layout(Ui.Slider(rect, field.Min, field.Max, type == ModConfigFieldType.Int,
                        v => { if (!_suppress) { Change(section, field, v); } }), 30f, 180f);
                    TextMeshProUGUI value = Ui.Text(rect, "", 17f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.MidlineRight);
                    Ui.Layout(value, 30f, 56f);
                    slider.interactable = interactable;
                    return () =>
                    {
                        float shown = Shown(section, field);
                        value.text = field.Format(shown);
                        // Jamais déplacé pendant que le joueur le tire lui-même.
                        if (!Input.GetMouseButton(0) || (Mathf.Abs(slider.value - shown) > 0.0001f && !IsDragging(slider)))
                        {
                            // Assigning the value fires the slider callback. The flag makes that
                            // callback and Change ignore it.
                            _suppress = true;
                            slider.value = shown;
                            _suppress = false;
                        }
                    };
                }
            }
        }

        private static bool IsDragging(Slider slider)
        {
            // A drag is taken to be the left button held down while this slider is the event
            // system's selected object.
            return Input.GetMouseButton(0) && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == slider.gameObject;
        }

        // ------------------------------------------------------------------
        // Brouillon des joueurs.
        // ------------------------------------------------------------------
        private void ProposalBar()
        {
            // The bar exists only for a non-host in the pregame whose proposals are available. For
            // everyone else there is no draft to send.
            if (IsHost || !ModProposals.IsAvailable || ReadOnly)
            {
                return;
            }

            Image bar = Ui.Panel(_right, "ProposalBar", Palette.PaperLight);
            Ui.Vertical(bar.gameObject, 4f, new RectOffset(14, 14, 10, 10), true);
            Ui.Text(bar.transform, S.ProposedChange, 18f, Palette.Red, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            TextMeshProUGUI summary = Ui.Text(bar.transform, "", 15f, Palette.InkSoft, FontStyles.Normal, TextAlignmentOptions.TopLeft);

            RectTransform actions = Ui.Rect(bar.transform, "Buttons");
            Ui.Horizontal(actions.gameObject, 8f, TextAnchor.MiddleRight);
            Ui.Layout(actions, 36f);
            // Cancel empties the whole draft, including entries made on other mods' pages, then
            // refreshes.
            Ui.Layout(Ui.Button(actions, S.Cancel, Palette.PaperDark, Palette.PaperLight, 16f, () => { _draft.Clear(); Refresh(); }), 34f, 130f);
            Ui.Layout(Ui.Button(actions, S.SendToHost, Palette.Red, Palette.PaperLight, 16f, SendDraft), 34f, 190f);

            _refreshers.Add(() =>
            {
                // The bar stays hidden while the draft is empty and appears with the first entry.
                bar.gameObject.SetActive(_draft.Count > 0);
                if (_draft.Count == 0)
                {
                    return;
                }

                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, float> pair in _draft)
                {
                    lines.Add("• " + Describe(pair.Key, pair.Value));
                }
                if (lines.Count > 4)
                {
                    // More than four entries show only the first three plus an "and N more" line,
                    // so 6 entries give 3 lines plus AndMore(3). Exactly four are all shown.
                    lines = lines.Take(3).Concat(new[] { "• " + S.AndMore(lines.Count - 3) }).ToList();
                }
                summary.text = string.Join("\n", lines.ToArray());
            });
        }

        private static string Describe(string key, float raw)
        {
            // Splits the key at the first NUL, the separator that Key puts between the mod name
            // and the label.
            int separator = key.IndexOf('\u0000');
            string modName = key.Substring(0, separator);
            string label = key.Substring(separator + 1);

            ModConfigSection section = ModConfigRegistry.Sections.FirstOrDefault(s => s.ModName == modName);
            ModConfigField field = section?.Fields.FirstOrDefault(f => f.Label == label);
            // When the mod is no longer registered, its current value is taken as 0 and the raw
            // mod name replaces the display name.
            float current = section == null ? 0f : Actual(section, field);
            string display = section?.DisplayName ?? modName;
            return display + " · " + label + " : " + Format(field, current) + " → " + Format(field, raw);
        }

        private void SendDraft()
        {
            // Each draft entry becomes one proposal, carrying the live value at send time as the
            // old value.
            foreach (KeyValuePair<string, float> pair in _draft)
            {
                int separator = pair.Key.IndexOf('\u0000');
                string modName = pair.Key.Substring(0, separator);
                string label = pair.Key.Substring(separator + 1);
                ModConfigSection section = ModConfigRegistry.Sections.FirstOrDefault(s => s.ModName == modName);
                // Entries whose mod is no longer registered send nothing.
                if (section != null)
                {
                    ModConfigField field = section.Fields.FirstOrDefault(f => f.Label == label);
                    ModProposals.Submit(modName, label, Actual(section, field), pair.Value);
                }
            }

            // The logged count is the draft size before it is cleared.
            Log.Info("[Grimoire] " + _draft.Count + " proposition(s) envoyée(s) au Conseil.");
            _draft.Clear();
            Refresh();
        }

        // ------------------------------------------------------------------
        // Préréglages : enregistrer, supprimer, charger ou proposer un ensemble
        // de réglages.
        // ------------------------------------------------------------------
        private void BuildPresets()
        {
            // Presets page: a save row, then the selected preset's summary, its differences from
            // the live settings, and buttons whose set depends on role and game state.
            Header(S.GamePresets);
            Banner();

            Ui.Text(_right, S.SaveCurrent, 20f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            RectTransform saveRow = Ui.Rect(_right, "SaveRow");
            Ui.Horizontal(saveRow.gameObject, 8f, TextAnchor.MiddleLeft);
            Ui.Layout(saveRow, 38f);
            TMP_InputField input = Ui.Input(saveRow, S.PresetName, 40);
            Ui.Layout(input, 36f, -1f, 1f);
            Ui.Layout(Ui.Button(saveRow, S.Save, Palette.Green, Palette.PaperLight, 16f, () =>
            {
                // A blank or whitespace-only name does nothing.
                if (string.IsNullOrWhiteSpace(input.text))
                {
                    return;
                }
                Preset saved = Presets.Save(input.text);
                // Selects the new preset and rebuilds both pages, so it shows up highlighted in
                // the left list.
                _selectedPreset = saved.name;
                _presetMessage = S.Saved(saved.name);
                RebuildLeft();
                RebuildRight();
            }), 36f, 150f);

            if (!string.IsNullOrEmpty(_presetMessage))
            {
                Ui.Text(_right, _presetMessage, 15f, Palette.Green, FontStyles.Italic, TextAlignmentOptions.TopLeft);
            }

            Ui.Layout(Ui.Rect(_right, "Space"), 6f, -1f);
            // Looked up by name on each build, so a null selection or a missing preset shows the
            // prompt instead.
            Preset preset = Presets.All().FirstOrDefault(p => p.name == _selectedPreset);
            if (preset == null)
            {
                Ui.Text(_right, S.ChoosePreset, 18f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.TopLeft);
                Ui.Layout(Ui.Rect(_right, "Flex"), -1f, -1f).flexibleHeight = 1f;
                return;
            }

            Ui.Text(_right, preset.BuiltIn ? S.Vanilla : preset.name, 22f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            int wanted = preset.mods.Count;
            Ui.Text(_right, S.ModsEnabled(preset.mods.Count(m => m.enabled), wanted) + (preset.date != null ? "  ·  " + preset.date : ""),
                15f, Palette.InkSoft, FontStyles.Normal, TextAlignmentOptions.TopLeft);

            // The differences between the preset and the live settings, each with the current and
            // the target value.
            List<PresetChange> changes = Presets.Changes(preset);
            Ui.Text(_right, S.Differences(changes.Count), 16f, Palette.Ink, FontStyles.Normal, TextAlignmentOptions.TopLeft);

            RectTransform grow = Ui.Rect(_right, "Changes");
            Ui.Layout(grow, -1f, -1f).flexibleHeight = 1f;
            RectTransform list = Ui.Scroll(grow, 2f);
            foreach (PresetChange change in changes)
            {
                string what = change.Section.DisplayName + " · " + (change.Field == null ? S.Enabled : change.Field.Label);
                Ui.Text(list, "• " + what + " : " + Format(change.Field, change.Current) + " → " + Format(change.Field, change.Target),
                    15f, Palette.InkSoft, FontStyles.Normal, TextAlignmentOptions.TopLeft);
            }

            RectTransform buttons = Ui.Rect(_right, "Buttons");
            Ui.Horizontal(buttons.gameObject, 8f, TextAnchor.MiddleRight);
            Ui.Layout(buttons, 38f);
            // Built-in presets get no delete button.
            if (!preset.BuiltIn)
            {
                Ui.Layout(Ui.Button(buttons, S.Delete, Palette.PaperDark, Palette.PaperLight, 15f, () =>
                {
                    // After a delete the selection is cleared, so RebuildLeft falls back to the
                    // first preset.
                    Presets.Delete(preset);
                    _selectedPreset = null;
                    _presetMessage = null;
                    RebuildLeft();
                    RebuildRight();
                }), 36f, 130f);
            }
            if (!ReadOnly)
            {
                // Only the host can load a preset, and Apply's result is shown in the feedback
                // message.
                if (IsHost)
                {
                    Ui.Layout(Ui.Button(buttons, S.Load, Palette.Red, Palette.PaperLight, 16f, () =>
                    {
                        _presetMessage = S.Loaded(Presets.Apply(preset));
                        RebuildLeft();
                        RebuildRight();
                    }), 36f, 160f);
                }
                else
                {
                    Ui.Text(_right, S.HostOnlyLoad, 14f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.TopLeft);
                    if (ModProposals.IsAvailable)
                    {
                        Ui.Layout(Ui.Button(buttons, S.ProposeAll, Palette.Blue, Palette.PaperLight, 15f, () =>
                        {
                            // Writes each difference into the draft, overwriting any entry for the
                            // same setting. The player then sends it through the proposal bar.
                            foreach (PresetChange change in Presets.Changes(preset))
                            {
                                _draft[Key(change.Section, LabelOf(change.Field))] = change.Target;
                            }
                            // The message uses the number of differences counted when the page was
                            // built.
                            _presetMessage = S.Loaded(changes.Count);
                            RebuildRight();
                        }), 36f, 240f);
                    }
                }
            }

            ProposalBar();
            Refresh();
        }

        // ------------------------------------------------------------------
        // Conseil : envoyer, voter, trancher.
        // ------------------------------------------------------------------
        private void BuildCouncil()
        {
            Header(S.VillageCouncil);
            Banner();

            RectTransform grow = Ui.Rect(_right, "Proposals");
            Ui.Layout(grow, -1f, -1f).flexibleHeight = 1f;
            RectTransform list = Ui.Scroll(grow, 8f);

            // Without the proposals module, the council page shows a notice and nothing else.
            if (!ModProposals.IsAvailable)
            {
                Ui.Text(list, S.CouncilMissing, 18f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.TopLeft);
                return;
            }

            IReadOnlyList<ProposalSlot> slots = ModProposals.List();
            // Recorded before the empty check, so Update also notices when the first proposal
            // arrives.
            _councilSignature = Signature(slots);
            if (slots.Count == 0)
            {
                Ui.Text(list, S.NoProposal, 18f, Palette.InkSoft, FontStyles.Italic, TextAlignmentOptions.TopLeft);
                return;
            }

            // -1 when there is no local player, which hides the voting buttons on the cards.
            int localPlayerId = PlayerController.Local != null ? PlayerController.Local.Ref.PlayerId : -1;
            foreach (ProposalSlot slot in slots)
            {
                ProposalCard(list, slot, localPlayerId);
            }
        }

        private void ProposalCard(RectTransform list, ProposalSlot slot, int localPlayerId)
        {
            Image card = Ui.Panel(list, "Proposal", Palette.Row);
            Ui.Vertical(card.gameObject, 4f, new RectOffset(12, 12, 10, 10), true);

            // The mod or the field may not be found. Names then fall back to the slot's raw text,
            // and values print as yes or no.
            ModConfigSection section = ModConfigRegistry.Sections.FirstOrDefault(s => s.ModName == slot.ModName);
            ModConfigField field = section?.Fields.FirstOrDefault(f => f.Label == slot.FieldLabel);
            string name = (section?.DisplayName ?? slot.ModName) + " · " + slot.FieldLabel;
            Ui.Text(card.transform, name, 19f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.TopLeft);

            string status;
            Color color;
            switch (slot.Status)
            {
                case ProposalStatus.PendingHost: status = S.PendingHost; color = Palette.Gold; break;
                case ProposalStatus.Voting: status = S.Voting; color = Palette.Blue; break;
                case ProposalStatus.Accepted: status = S.Accepted; color = Palette.Green; break;
                case ProposalStatus.Rejected: status = S.Rejected; color = Palette.RedLight; break;
                default: status = slot.Status.ToString(); color = Palette.InkSoft; break;
            }
            Ui.Text(card.transform, status, 15f, color, FontStyles.Bold, TextAlignmentOptions.TopLeft);

            Ui.Text(card.transform, S.ProposedBy + " " + PlayerName(slot.AuthorPlayerId) + " : " + Format(field, slot.OldValueRaw) + " → " + Format(field, slot.NewValueRaw),
                16f, Palette.InkSoft, FontStyles.Normal, TextAlignmentOptions.TopLeft);

            RectTransform actions = Ui.Rect(card.transform, "Buttons");
            Ui.Horizontal(actions.gameObject, 8f, TextAnchor.MiddleRight);
            Ui.Layout(actions, 34f);

            // Pending proposals give the host reject and open-vote buttons. Open votes show the
            // tally and let a player vote, with a close button for the host. Any other status gets
            // no buttons.
            switch (slot.Status)
            {
                case ProposalStatus.PendingHost:
                    if (IsHost)
                    {
                        Ui.Layout(Ui.Button(actions, S.Reject, Palette.PaperDark, Palette.PaperLight, 15f, () => ModProposals.HostDecide(slot.Index, false)), 32f, 120f);
                        Ui.Layout(Ui.Button(actions, S.OpenVote, Palette.Green, Palette.PaperLight, 15f, () => ModProposals.HostDecide(slot.Index, true)), 32f, 160f);
                    }
                    else
                    {
                        actions.gameObject.SetActive(false);
                    }
                    break;
                case ProposalStatus.Voting:
                    Ui.Layout(Ui.Text(actions, S.Votes(slot.VotesFor, slot.VotesAgainst), 16f, Palette.Ink, FontStyles.Bold, TextAlignmentOptions.MidlineLeft), 32f, -1f, 1f);
                    if (localPlayerId >= 0)
                    {
                        Ui.Layout(Ui.Button(actions, S.For, Palette.Green, Palette.PaperLight, 15f, () => ModProposals.Vote(slot.Index, true)), 32f, 90f);
                        Ui.Layout(Ui.Button(actions, S.Against, Palette.RedLight, Palette.PaperLight, 15f, () => ModProposals.Vote(slot.Index, false)), 32f, 90f);
                    }
                    if (IsHost)
                    {
                        Ui.Layout(Ui.Button(actions, S.CloseVote, Palette.Red, Palette.PaperLight, 15f, () => ModProposals.HostCloseVote(slot.Index)), 32f, 150f);
                    }
                    break;
                default:
                    actions.gameObject.SetActive(false);
                    break;
            }
        }

        private static string PlayerName(int playerId)
        {
            string found = null;
            // Names are looked up only when the player lookup is ready, and the first player with
            // that id wins.
            if (PlayerLookup.Ready)
            {
                PlayerRegistry.ForEach(p =>
                {
                    if (found == null && p != null && p.Ref.PlayerId == playerId)
                    {
                        found = p.PlayerData.Username.ToString();
                    }
                });
            }
            // With no match, the generic player label with the id is used.
            return found ?? S.Player(playerId);
        }

        private static string Signature(IReadOnlyList<ProposalSlot> slots)
        {
            // Changes whenever a slot's index, status or vote counts change. Example: index 0 with
            // 2 votes for and 1 against gives "0:<status number>:2:1" for that slot.
            return string.Join("|", slots.Select(s => s.Index + ":" + (int)s.Status + ":" + s.VotesFor + ":" + s.VotesAgainst).ToArray());
        }

        private void Refresh()
        {
            // Loops over a copy, so the list can change during the loop without breaking
            // enumeration.
            foreach (Action refresher in _refreshers.ToArray())
            {
                refresher();
            }
        }

        private void Update()
        {
            // Update runs every frame, but the work below is done at most every 0.25 seconds of
            // unscaled time, so it keeps going when the game's time scale changes.
            if (Time.unscaledTime < _nextRefresh)
            {
                return;
            }
            _nextRefresh = Time.unscaledTime + 0.25f;

            int pending = 0;
            if (ModProposals.IsAvailable)
            {
                foreach (ProposalSlot slot in ModProposals.List())
                {
                    // Open votes count for everyone. Proposals waiting for a decision count only
                    // for the host, who is the one to act on them.
                    if (slot.Status == ProposalStatus.Voting || (slot.Status == ProposalStatus.PendingHost && IsHost))
                    {
                        pending++;
                    }
                }
            }
            int councilTab = Array.FindIndex(Chapter.All, c => c.IsCouncil);
            // Appends the pending count to the council tab, for example "(2)", and restores the
            // plain name when there is none.
            _tabTexts[councilTab].text = pending > 0 ? Chapter.All[councilTab].Tab + " (" + pending + ")" : Chapter.All[councilTab].Tab;

            // Jamais pendant que le joueur manipule un contrôle.
            if (Input.GetMouseButton(0))
            {
                return;
            }

            // Crossing the pregame boundary rebuilds the right page, so controls are enabled or
            // disabled to match.
            if (ReadOnly != _shownReadOnly)
            {
                RebuildRight();
                return;
            }

            if (Current.IsCouncil)
            {
                // The council page is rebuilt only when its signature changes, not on each pass.
                if (ModProposals.IsAvailable && Signature(ModProposals.List()) != _councilSignature)
                {
                    RebuildRight();
                }
            }
            else
            {
                // Other pages are refreshed in place, so values changed by the host or over the
                // network appear without a rebuild.
                Refresh();
            }
        }
    }
}
