/*
 * Drives the grimoire, the book that F7 opens, through simulated keys and clicks. It covers the
 * summary, the chapters, the page chosen when the book opens, host edits versus player drafts,
 * council votes, presets, the screen, the language button, key rebinding and the appearance pages.
 * A made-up mod registered in the static constructor keeps its settings in static fields, and the
 * instance constructor resets them for each test. Dispose closes any open book and turns client
 * mode off, so every test starts with the book closed on the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LycansMods.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LycansMods.Tests
{
    public class GrimoireTests : IDisposable
    {
        /// <summary>
        /// These fields hold the settings of the made-up "Lycans Book Test" mod and are reset
        /// before each test.
        /// </summary>
        private static bool _on = true, _flag;
        private static int _choice;
        private static float _rate;
        /// <summary>
        /// Set by the skin's select callback to the player's index, or to -1 when the skin is
        /// deselected.
        /// </summary>
        private static int _skinSelected = -1;

        static GrimoireTests()
        {
            // A plug-in's settings in a chapter the book does not know ("rules" then), and a skin plug-in.
            ModConfigRegistry.RegisterMod("Lycans Book Test", () => _on, v => _on = v).Chapter("nowhere", "Test.").Wiki("Wiki du test.")
                .AddBool("Drapeau", () => _flag, v => _flag = v).AddChoice("Choix", new[] { "a", "b", "c" }, () => _choice, v => _choice = v)
                .AddFloat("Taux", () => _rate, v => _rate = v);
            // A skin registered for the appearance tests; its select callback records which index
            // has it.
            PlayerSkins.Register("book.cape", "Cape", false, (i, on) => _skinSelected = on ? i : -1, (i, v) => { }, (i, c) => { }, i => null);
        }

        public GrimoireTests()
        {
            Game.Start();
            (_on, _flag, _choice, _rate) = (true, false, 0, 0f);
        }

        public void Dispose()
        {
            Game.Player("1").Runner.AsClient = false;
            // F7 toggles the book, so it is pressed only when the book is still open.
            if (Book != null) Game.Run("key F7");
        }

        /// <summary>
        /// Found by name, so this is null whenever the book is closed.
        /// </summary>
        private static GameObject Book => GameObject.Find("LycansGrimoire");
        /// <summary>
        /// Each text element becomes one line, with markup tags stripped and whitespace collapsed,
        /// so assertions can match "\n" between a heading and what follows it.
        /// </summary>
        private static string Page => string.Join("\n", Book.GetComponentsInChildren<TMP_Text>()
            .Select(t => Regex.Replace(Regex.Replace(t.text, "<[^>]+>", ""), @"\s+", " ").Trim()));
        private static T In<T>(string part) where T : Component => Book.transform.Find("Book/" + part).GetComponentInChildren<T>();

        private static void Open(params string[] clicks)
        {
            Game.Run("state Pregame");
            // Because F7 toggles, the book is opened only when it is not already open; the labels
            // are then clicked in order.
            if (Book == null) Game.Run("key F7");
            foreach (string label in clicks) Game.Run("click " + label);
        }

        [Fact]
        public void KeyOpensAndClosesTheBookAndHoldsTheCursor()
        {
            // The book takes over from the mod config panel.
            Assert.True(ModConfigPanel.Replaced);
            Open();
            Assert.True(CursorControl.AnyPanelOpen);
            Game.Run("key F7");
            Assert.Null(Book);
            Assert.False(CursorControl.AnyPanelOpen);
            Open();
            Game.Run("key Escape");
            Assert.Null(Book);
        }

        [Fact]
        public void SummaryListsEnabledModsAndOpensTheirPage()
        {
            // Colors is turned off while the summary is drawn, so it is left out of the list.
            var colors = Game.Config<bool>("lycans.colors", "Sélecteur", "Active");
            colors.Value = false;
            Open("Game");
            colors.Value = true;
            Assert.Contains("• Players : 0 / 1", Page);
            Assert.DoesNotContain("Colors ›", Page);
            Assert.Contains("Drapeau : No · Choix : a · Taux : 0", Page);
            Game.Run("click Book Test ›");
            // The "nowhere" chapter is unknown to the book, so the test mod appears under chapter
            // VI, Rules.
            Assert.Contains("CHAPTER VI · RULES\nBook Test", Page);
            Assert.Contains("How it works\nWiki du test.", Page);
        }

        [Fact]
        public void TabsAndArrowsWalkTheChaptersAndListTheirMods()
        {
            var last = Game.Config<int>("lycans.grimoire", "Préférences", "DernierChapitre");
            // Next from Presets wraps to chapter 0, and Previous from 0 wraps to 8; the last
            // chapter seen is saved each time.
            Open("Presets", "Next →");
            Assert.Equal(0, last.Value);
            Game.Run("click ← Previous");
            Assert.Equal(8, last.Value);
            Game.Run("click Roles");
            Assert.Contains("Game roles\nAlchimiste", Page);
            Assert.Contains("Main roles", Page);
            // Turned off only while the Rules page is drawn, which is enough for it to show as
            // disabled.
            _on = false;
            Game.Run("click Rules");
            _on = true;
            Assert.Contains("Book Test (disabled)", Page);
            Assert.Contains("Freeze Time DEV", Page);
        }

        [Fact]
        public void OpensOnTheOwnRoleInGameAndOnTheCouncilDuringAVote()
        {
            Game.Round();
            // In a round the book opens on the player's own role, so Hunter opens the Chasseur
            // page.
            ExtendedRoles.Set(0, ExtendedRole.Hunter);
            Game.Run("key F7");
            Assert.Contains("CHAPTER II · ROLES\nChasseur", Page);
            Game.Run("key F7", "state Pregame");
            ModProposals.Submit("Lycans Book Test", "Choix", 0, 2);
            // Once a proposal is decided, the book opens on the Council chapter.
            ModProposals.HostDecide(0, true);
            Game.Run("key F7");
            Assert.Contains("CHAPTER VIII · COUNCIL", Page);
            Game.Round();
        }

        [Fact]
        public void HostEditsApplyAtOnceOnlyInTheLobby()
        {
            // Two steps at the same priority produce the conflict line that the host's page shows.
            HookPipeline.Register("Book.Test", 5, "A", HookPhase.Before, d => { });
            HookPipeline.Register("Book.Test", 5, "B", HookPhase.Before, d => { });
            // Clicking the "No" value sets the flag, and ">" moves the choice to b (1).
            Open("Rules", "Book Test", "No", ">");
            In<Slider>("PageRight").value = 0.5f;
            Assert.Equal((true, 1, 0.5f), (_flag, _choice, _rate));
            Assert.Contains("Host — your changes apply right away", Page);
            Assert.Contains("Book.Test (avant, priorité 5) : A / B", Page);
            // Clicking "Yes" on the mod's switch turns the mod off.
            Game.Run("click Yes");
            Assert.False(_on);
            Game.Run("state Play", "frames 15");
            Assert.Contains("Game in progress — read only", Page);
            // During play the page is read only, so the switch is no longer clickable.
            Assert.DoesNotContain("No", HostClicks.Labels());
            Game.Run("state Pregame", "frames 15", "click No");
            Assert.True(_on);
        }

        [Fact]
        public void PlayerEditsBecomeDraftsSentToTheHost()
        {
            Game.Round();
            Game.Run("state Pregame", "frames 30"); // the host has published its settings
            Game.Player("1").Runner.AsClient = true;
            Open("Rules", "Book Test", ">", ">");
            // A player's click only makes a draft: the real value stays at a, and the page shows
            // the proposal.
            Assert.Equal(0, _choice);
            Assert.Contains("Proposed : c (current : a)", Page);
            // Cancel drops the draft, and one ">" then drafts b.
            Game.Run("click Cancel");
            Assert.DoesNotContain("Proposed change", Page);
            Game.Run("click >");
            Game.Player("1").Runner.AsClient = false; // the host receives what the player sends
            Game.Run("click Send to the Host");
            ProposalSlot slot = ModProposals.List().Single();
            // The proposal carries the old and new choice indices as floats.
            Assert.Equal(("Lycans Book Test", "Choix", 0f, 1f), (slot.ModName, slot.FieldLabel, slot.OldValueRaw, slot.NewValueRaw));
            Assert.DoesNotContain("Proposed : b", Page);
        }

        [Fact]
        public void CouncilPageDecidesAndVotes()
        {
            Game.Round();
            Open();
            // Alice proposes moving the choice from a to c.
            ModProposals.Submit("Lycans Book Test", "Choix", 0, 2);
            Game.Run("frames 15", "click Council (1)");
            Assert.Contains("Waiting for the Host\nProposed by Alice : a → c", Page);
            Game.Run("click Open the vote", "frames 15", "click For", "frames 15");
            Assert.Contains("1 for · 0 against", Page);
            // Closing a vote that passed applies the change, so the choice becomes c.
            Game.Run("click Close the vote", "frames 2");
            Assert.Equal(2, _choice);
        }

        [Fact]
        public void PresetsSaveShowDifferencesLoadAndDelete()
        {
            Open("Presets");
            Assert.Contains("Saved presets\nBase game (no mods) (built-in)", Page);
            // Saving writes a JSON file named after the preset into the LycansPresets folder.
            Game.Run("focus Input", "type Ma soirée", "click Save");
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "LycansPresets", "Ma soirée.json");
            Assert.Contains("\"label\": \"Choix\"", File.ReadAllText(file));
            _choice = 2;
            Game.Run("click Presets");
            // With the choice set to c, the preset that was saved with a shows one difference.
            Assert.Contains("1 difference(s) from the current settings:\n• Book Test · Choix : c → a", Page);
            Game.Run("click Load");
            Assert.Equal(0, _choice);
            // Delete removes the preset's file.
            Game.Run("click Delete");
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ScreenShowsThePageTheToastAndTheRole()
        {
            Open();
            Game.Run("state Play", "key Pause", "frames 1");
            try
            {
                // Lists the text drawn on screen, which takes in the book title, the Pause toast
                // and the role text.
                string[] seen = Game.Seen();
                Assert.Contains("Book of Rules", seen);
                Assert.Contains("Temps FIGÉ", seen);
                Assert.Contains(GameManager.Instance.gameUI.roleText.text, seen);
            }
            finally { Game.Run("key Pause"); }
        }

        [Fact]
        public void LanguageButtonCyclesThroughEveryLanguage()
        {
            Open();
            // The last text in Nav is the language button; seven clicks go through every choice
            // and end on "auto".
            string[] seen = Enumerable.Range(0, 7).Select(i =>
            {
                Game.Run("click " + Book.transform.Find("Book/Nav").GetComponentsInChildren<TMP_Text>().Last().text);
                return Translations.Choice;
            }).ToArray();
            Assert.Equal(new[] { "fr", "en", "de", "es", "tr", "it", "auto" }, seen);
        }

        [Fact]
        public void KeysPageRebindsAKey()
        {
            // This gives the colour selector the same key as the book, so both F7 buttons are
            // drawn in the highlight colour.
            var next = Game.Config<KeyCode>("lycans.colors", "Sélecteur", "CouleurSuivante");
            next.Value = KeyCode.F7;
            Open("✦ Keys");
            Assert.Equal(2, Book.GetComponentsInChildren<Button>().Count(b => b.GetComponentInChildren<TMP_Text>().text == "F7"
                && b.GetComponent<Image>().color == new Color(0x74 / 255f, 0x31 / 255f, 0x2C / 255f)));
            // Clicking a key button waits for a key, and pressing Home rebinds it.
            Game.Run("click F7", "key Home");
            Assert.Equal(KeyCode.Home, next.Value);
            // Escape while waiting for a key keeps Home and leaves the book open.
            Game.Run("click Home", "key Escape");
            Assert.Equal(KeyCode.Home, next.Value);
            Assert.NotNull(Book);
            // The last button in Home's row resets the binding, which gives PageUp back.
            Book.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>().text == "Home")
                .transform.parent.GetComponentsInChildren<Button>().Last().onClick.Invoke(); // its row's ↺
            Assert.Equal(KeyCode.PageUp, next.Value);
        }

        [Fact]
        public void AppearancePreviewTurnsAndSwitchesModels()
        {
            PlayerController local = Game.Player("1");
            Open("✦ Look");
            Game.Run("frames 1");
            Camera camera = GameObject.Find("LycansAppearancePreview").GetComponent<Camera>();
            Assert.True(camera.enabled);
            // The preview camera renders into a 512 × 640 texture.
            Assert.Equal((512, 640), (camera.targetTexture.width, camera.targetTexture.height));
            Game.Run("click ⟳", "click Wolf", "frames 1");
            // After one ⟳ click, the camera sits 180° from the player's facing plus a 45° turn.
            Assert.Equal(0f, Mathf.DeltaAngle(local.transform.eulerAngles.y + 180f + 45f, camera.transform.eulerAngles.y), 1);
            Assert.True(local.wolfMeshRenderer.enabled && !local.villagerMeshRenderer.enabled);
            // Leaving the Look chapter turns the camera off and shows the villager model again.
            Game.Run("click Game");
            Assert.False(camera.enabled);
            Assert.True(local.villagerMeshRenderer.enabled && !local.wolfMeshRenderer.enabled);
        }

        [Fact]
        public void AppearanceChoosesSkinColourAndHat()
        {
            Open("✦ Look", "Cape");
            // The local player has index 0, so choosing Cape records 0.
            Assert.Equal(0, _skinSelected);
            Book.transform.Find("Book/PageRight").GetComponentsInChildren<Button>().Where(b => b.name == "Ring").ElementAt(3).onClick.Invoke();
            Game.Run("frames 1");
            Assert.Equal(3, PlayerColors.Get(Game.Player("1")));
            // ▶ moves to the first of three hats.
            Game.Run("click ▶", "frames 15");
            Assert.Contains("1 / 3 · Hat 1", Page);
            // "Game look" deselects the skin and takes off the hat, which sets both to -1.
            Game.Run("click ◀", "frames 30", "click Game look");
            Assert.Equal(-1, _skinSelected);
            Assert.Equal(-1, Game.Player("1").HatIndex);
            // Clears the saved colour that the Ring click set.
            Game.Config<int>("lycans.colors", "Préférences", "MaCouleur").Value = -1;
        }
    }
}
