/*
 * Tests the custom game code dialog. Creating a game opens a prompt prefilled from the DernierCode
 * setting, the typed code is cleaned before it becomes the session name, and a shutdown caused by
 * a taken code is reported to the player. The constructor empties the stored code. Dispose presses
 * Escape to close any dialog left open and turns the mod back on.
 */
using Fusion;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class CustomCodeTests : System.IDisposable
    {
        public CustomCodeTests()
        {
            Game.Start();
            LastCode.Value = "";
        }

        public void Dispose()
        {
            Game.Run("key Escape");
            Game.Config<bool>("lycans.customcode", "Général", "Active").Value = true;
        }

        private static BepInEx.Configuration.ConfigEntry<string> LastCode => Game.Config<string>("lycans.customcode", "Général", "DernierCode");
        private static GameUI Ui => GameManager.Instance.gameUI;
        private static string Room => LycansGame.Runner.SessionInfo.Name;

        [Fact]
        public void CreateGameOpensTheDialogPrefilledWithTheLastCode()
        {
            // Cleaning uppercases the code, drops the dash and space, and keeps five characters,
            // so ab-c d9x becomes ABCD9.
            LastCode.Value = "ab-c d9x";
            Game.Run("create");
            Assert.Contains("GAME CODE", GUI.Shown);
            // The menu buttons stay disabled while the dialog is open.
            Assert.False(Ui.ButtonsEnabled);
            Game.Run("key Return");
            Assert.Equal("ABCD9", Room);
            // With the mod inactive, create skips the dialog and the session gets some other name.
            Game.Config<bool>("lycans.customcode", "Général", "Active").Value = false;
            Game.Run("create");
            Assert.DoesNotContain("GAME CODE", GUI.Shown);
            Assert.NotEqual("ABCD9", Room);
        }

        [Fact]
        public void TypedCodeIsCleanedAndCreateWaitsForFiveCharacters()
        {
            // Only two characters survive from a-b, so neither Create game nor Return closes the
            // dialog, and three characters are still missing.
            Game.Run("create", "type a-b", "click Create game", "key Return");
            Assert.Contains("3 more character(s).", GUI.Shown);
            Game.Run("type c d9x");
            Assert.Contains("GAME CODE", GUI.Shown);
            Game.Run("click Create game");
            Assert.Equal("ABCD9", Room);
            Game.Run("create", "click Random", "key Return");
            // Random codes are five characters drawn from letters and digits without I, O, 0 and
            // 1, and they are stored as the last code too.
            Assert.Matches("^[A-HJ-NP-Z2-9]{5}$", Room);
            Assert.Equal(Room, LastCode.Value);
        }

        [Fact]
        public void ChosenCodeIsUsedForOneGameOnly()
        {
            int mark = Game.Mark;
            Game.Run("create", "type zz9zz", "key Return");
            Assert.Equal(("ZZ9ZZ", "ZZ9ZZ"), (Room, LastCode.Value));
            Assert.DoesNotContain("GAME CODE", GUI.Shown);
            Assert.True(Game.Logged(mark, "[CustomCode] Partie créée avec le code ZZ9ZZ."));
            // The chosen code serves this game only; RoomCode.Create produces a different code
            // afterwards.
            Assert.NotEqual("ZZ9ZZ", RoomCode.Create(5));
        }

        [Fact]
        public void CancelAndEscapeCloseWithoutCreating()
        {
            string room = Room;
            Game.Run("create", "type qwert", "click Cancel");
            Assert.True(Ui.ButtonsEnabled);
            Game.Run("create", "key Escape");
            Assert.DoesNotContain("GAME CODE", GUI.Shown);
            Assert.True(Ui.ButtonsEnabled);
            Assert.Equal(room, Room);
        }

        [Fact]
        public void TakenCodeIsReportedOnShutdown()
        {
            Game.Run("create", "type taken", "key Return");
            var spawner = Object.FindObjectOfType<Spawner>();
            // A separate runner is passed to OnShutdown and destroyed at the end of the test.
            var failed = new GameObject("FailedRunner").AddComponent<NetworkRunner>(); // the runner that could not start
            // GameIdAlreadyExists produces a message naming the code typed for that attempt, and
            // the same text reaches what the player has seen.
            spawner.OnShutdown(failed, ShutdownReason.GameIdAlreadyExists);
            Assert.Equal("The code “TAKEN” is already used by another game. Pick another one.", Ui.Messages[^1]);
            Assert.Contains(Ui.Messages[^1], Game.Seen());
            int count = Ui.Messages.Count;
            Game.Run("create", "type other", "key Return");
            // GameClosed adds no message, so the count stays unchanged.
            spawner.OnShutdown(failed, ShutdownReason.GameClosed);
            Assert.Equal(count, Ui.Messages.Count);
            Object.Destroy(failed.gameObject);
        }
    }
}
