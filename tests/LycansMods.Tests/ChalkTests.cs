/*
 * Drives the chalk item through scripted game commands and checks the results pixel by pixel. Each
 * test starts a fresh round, spawns a chalk in front of the local player, picks it up and uses it
 * to open the editor. The test then draws, writes, clears, or places the poster on a wall. Canvas
 * cells are turned into screen points, and the result is read back from the last 64×32 preview
 * texture drawn. Placement tests face a door, let the ghost settle, press the item key, and
 * inspect the spawned poster and the plugin's versioned poster slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LycansMod.ChalkItem;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using ChalkPlugin = LycansMod.ChalkItem.Plugin;

namespace LycansMods.Tests
{
    public class ChalkTests
    {
        /// <summary>
        /// Shared across every test in the process and incremented before use, so the first chalk
        /// is named "Craie 1" and each later one gets a new name; "interact" commands find the
        /// object by that name, and chalks from earlier tests may still exist.
        /// </summary>
        private static int _count;

        /// <summary>
        /// xUnit builds a new instance for every test, so Game.Start runs before each one.
        /// </summary>
        public ChalkTests() => Game.Start();

        /// <summary>The screen point over the canvas cell (x, y): the editor's window is centred, its canvas 24 px in.</summary>
        private static string Cell(int x, int y) => $"mouse {(Screen.width - 560) / 2 + 24 + 8 * x + 4} {(Screen.height - 440) / 2 + 8 * y + 4}";

        /// <summary>The preview drawn by the last pass: chalk cells read true.</summary>
        private static bool Chalk(int x, int y) => ((Texture2D)GUI.Textures.Last(t => t.Value.width == 64 && t.Value.height == 32).Value).GetPixel(x, 31 - y).a == 1f;

        /// <summary>A fresh round; the local player takes a chalk and uses it.</summary>
        private static ChalkItem Open()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            // The hand must be empty for the interact to pick up the chalk; the null-conditional
            // covers a player who holds nothing.
            alice.Item?.DestroyItem(); // the Chef's ladle
            // One metre in front of the player keeps the chalk within reach of the interact
            // command.
            var chalk = (ChalkItem)CustomItems.Spawn("ChalkItem", alice.transform.position + Vector3.forward, Quaternion.identity);
            chalk.name = "Craie " + ++_count;
            // The interact picks the chalk up, Q is the item key that uses it, and one frame lets
            // the editor open.
            Game.Run("interact 1 " + chalk.name, "key Q", "frames 1");
            return chalk;
        }

        /// <summary>The local player stands 2 m before a door and looks at it.</summary>
        private static Door FaceDoor()
        {
            Door door = GameObject.Find("Door 1").GetComponent<Door>();
            // This puts the player 2 m on the door's -z side and 1.6 m below its origin; the later
            // ghost check expects the wall face 0.5 m in front of the door's origin.
            Game.Player("1").transform.position = door.transform.position + new Vector3(0f, -1.6f, -2f);
            // The frame before "look" applies the move, and the one after lets the aim ray find
            // the door.
            Game.Run("frames 1", "look Door 1", "frames 1");
            return door;
        }

        /// <summary>
        /// Posters are found by their "ChalkPoster_" name prefix, so counting them before and after
        /// an action shows whether one was spawned.
        /// </summary>
        private static List<GameObject> Posters() => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("ChalkPoster_")).Select(t => t.gameObject).ToList();

        /// <summary>The newest poster's slot: the highest version.</summary>
        private static int Newest() => Enumerable.Range(0, 8).OrderBy(s => ChalkPlugin.State.Version(s)).Last();

        [Fact]
        public void TheChalkJoinsThePoolAndIsHeldForGood()
        {
            // Mark 0 searches the whole log since start, so the load message matches wherever it
            // was written.
            Assert.True(Game.Logged(0, "Lycans Chalk Item 1.0.0 chargé (actif=True)."));
            Assert.Equal("Chalk", CustomItems.NameOf("ChalkItem"));
            Assert.True(Game.Pooled("ChalkItem"));
            ChalkItem chalk = Open();
            Assert.Same(chalk, Game.Player("1").Item);
            // After pickup, the chalk's collider and renderers are off, so it can no longer be
            // seen or hit on the map.
            Assert.False(chalk.itemCollider.enabled || chalk.meshRenderers.Any(r => r.enabled)); // gone from the map
            // A false value means the chalk is not destroyed after use and stays in the hand for
            // later posters.
            Assert.False(chalk.destroyWhenEmpty);
            // Escape closes the editor, so the next test does not start with a panel open.
            Game.Run("key Escape");
        }

        [Fact]
        public void UsingItOpensTheEditorAndKeepsThePlayerStill()
        {
            Open();
            Assert.Contains("Chalk poster", GUI.Shown);
            Assert.Contains("Put on a wall →", GUI.Drawn);
            Assert.True(CursorControl.AnyPanelOpen);
            // The editor holds the player still while it is open, and closing it must give
            // movement back.
            Assert.False(Game.Player("1").IsCanMove());
            Game.Run("key Escape");
            Assert.False(CursorControl.AnyPanelOpen);
            Assert.True(Game.Player("1").IsCanMove());
        }

        [Fact]
        public void DrawingSetsTheCellsUnderTheMouse()
        {
            Open();
            // Only cells 10 and 14 are sampled, one frame apart; all five cells being set shows
            // that the stroke fills the cells between the two mouse positions.
            Game.Run(Cell(10, 5), "hold Mouse0", "frames 1", Cell(14, 5), "hold Mouse0 off", "frames 1");
            Assert.True(Enumerable.Range(10, 5).All(x => Chalk(x, 5))); // the fast stroke has no gap
            // The row above stays empty, so a plain stroke is one cell thick.
            Assert.False(Chalk(10, 4));
            Game.Run("click Thick line", Cell(30, 20), "key Mouse0", "frames 1");
            // With the thick line, the stamp at (30, 20) also sets the diagonal neighbours (29,
            // 19) and (31, 21).
            Assert.True(Chalk(29, 19) && Chalk(31, 21));
            Game.Run("click Eraser", Cell(12, 5), "key Mouse0", "frames 1");
            // The eraser at (12, 5) also clears the diagonal cell (11, 4), yet cell 10, two away,
            // survives.
            Assert.False(Chalk(12, 5) || Chalk(11, 4));
            Assert.True(Chalk(10, 5));
            Game.Run("click Clear all", "frames 1");
            Assert.False(Chalk(10, 5) || Chalk(30, 20));
            Game.Run("click Thick line", "click Chalk", "key Escape"); // the tools are kept for the next poster
        }

        [Fact]
        public void WritingRendersTheTextInCapitals()
        {
            Open();
            // "hé" is typed, and the check below expects plain capitals "HE", so the accent is
            // dropped.
            Game.Run("click Write", "focus ChalkText", "type hé", "frames 1");
            // "HE", centred: H (1 0 1 / … / 1 1 1 in its middle row) from x 28, E (1 1 1 / 1 0 0) from x 32, top row 13.
            Assert.Equal("101 0111 1110 100", string.Concat(new[] { 28, 29, 30 }.Select(x => Chalk(x, 13) ? '1' : '0')) + " 0"
                + string.Concat(new[] { 32, 33, 34 }.Select(x => Chalk(x, 13) ? '1' : '0')) + " " + string.Concat(new[] { 28, 29, 30, 31 }.Select(x => Chalk(x, 15) ? '1' : '0'))
                + " " + string.Concat(new[] { 32, 33, 34 }.Select(x => Chalk(x, 14) ? '1' : '0')));
            Game.Run("key Escape");
        }

        [Fact]
        public void PlacingShowsAGhostOnTheWallAndTheItemKeyPutsThePosterUpForEveryone()
        {
            Open();
            // A single cell at (0, 0) is drawn before placing; it is checked on the poster texture
            // as pixel (0, 31) because canvas rows count down from the top.
            Game.Run("click Chalk", Cell(0, 0), "key Mouse0", "click Put on a wall →");
            Assert.False(CursorControl.AnyPanelOpen);
            Assert.True(Game.Player("1").IsCanMove());
            Door door = FaceDoor();
            GameObject ghost = GameObject.Find("ChalkPosterGhost");
            // The ghost sits 0.5 m in front of the door's origin, plus a 0.012 m offset off the
            // surface, compared to three decimals.
            Assert.Equal(door.transform.position.z - 0.5f - 0.012f, ghost.transform.position.z, 3);
            Assert.Contains("Aim at a wall · [item key] place · right click / Esc: cancel", GUI.Shown);
            // Game.Mark records the current log position, so Logged only matches lines written
            // after it.
            int mark = Game.Mark;
            // Twenty-five frames let the ghost settle on the wall before Q places the poster; two
            // more frames let the poster appear and the ghost go away.
            Game.Run("frames 25", "key Q", "frames 2");
            Assert.Null(GameObject.Find("ChalkPosterGhost"));
            GameObject poster = GameObject.Find("ChalkPoster_" + Newest());
            Assert.Equal(ghost.transform.position, poster.transform.position);
            // The 0.9 × 0.45 scale keeps the 2:1 ratio of the 64×32 canvas.
            Assert.Equal(new Vector3(0.9f, 0.45f, 1f), poster.transform.localScale);
            // A trigger collider can be aimed at without blocking movement.
            Assert.True(poster.GetComponent<BoxCollider>().isTrigger);
            Assert.Equal(door.gameObject.layer, poster.layer);
            Assert.Equal(1f, ((Texture2D)poster.GetComponent<Renderer>().material.mainTexture).GetPixel(0, 31).a);
            Assert.True(Game.Logged(mark, "[Chalk] Alice pose une affiche"));
        }

        [Fact]
        public void TheEditorClosesOnDeathPhaseDroppedChalkOrEscapeAndNothingIsSentWithoutAWall()
        {
            Open();
            // Each of three events must close the editor: death, a meeting, and losing the chalk.
            Game.Run("kill 1");
            Assert.False(CursorControl.AnyPanelOpen);
            Open();
            Game.Run("state Meeting");
            Assert.False(CursorControl.AnyPanelOpen);
            // The chalk is destroyed while the editor is open; one frame later the panel must be
            // shut and movement restored.
            Open().DestroyItem();
            Game.Run("frames 1");
            Assert.False(CursorControl.AnyPanelOpen);
            Assert.True(Game.Player("1").IsCanMove());

            // Placing away from any wall (high above the map): the item key keeps it open; right click cancels, nothing sent.
            Open();
            // Fifty metres above the map, no wall is within the 3.5 m the hint names.
            Game.Player("1").transform.position = Vector3.up * 50f;
            // Without a wall, the item key leaves placement mode running and shows the distance
            // hint instead of placing.
            Game.Run("click Put on a wall →", "frames 25", "key Q", "frames 1");
            Assert.Contains("Get closer to a wall (3.5 m max)", GUI.Shown);
            int posters = Posters().Count;
            // A right click cancels placement; the poster count taken just before must not change,
            // since nothing was sent.
            Game.Run("key Mouse1", "frames 1");
            Assert.DoesNotContain("Get closer to a wall (3.5 m max)", GUI.Shown);
            Assert.Equal(posters, Posters().Count);
        }

        [Fact]
        public void TheHostKeepsTheEightLatestPosters()
        {
            var sent = new List<int>();
            // Nine placements are made against eight slots, so the oldest poster must be dropped.
            for (int i = 0; i < 9; i++)
            {
                Open();
                Game.Run("click Put on a wall →");
                FaceDoor();
                Game.Run("frames 25", "key Q", "frames 2");
                // The newest slot's version is recorded after each placement.
                sent.Add(ChalkPlugin.State.Version(Newest()));
            }
            // The surviving slots, sorted by version, must be exactly the last eight recorded; for
            // versions v1…v9 the slots hold v2…v9, so versions only grow and the oldest slot is
            // reused.
            Assert.Equal(sent.Skip(1), Enumerable.Range(0, 8).Select(s => ChalkPlugin.State.Version(s)).OrderBy(v => v));
            Assert.Equal(8, Posters().Count);
        }
    }
}
