/*
 * Checks the Maire extended role. Round start picks one villager as Maire, logs that choice and
 * adds the role's translated title to the spectator name. During a meeting the Maire's vote counts
 * double, but only while the mod's Active setting is on. The Maire can open locked doors that
 * another villager cannot. Each test looks the Maire up through ExtendedRoles after starting a
 * round.
 */
using System.Linq;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class MaireTests
    {
        public MaireTests() => Game.Start();

        /// <summary>
        /// SingleOrDefault throws if two players hold the role, so every read also checks that
        /// there is at most one Maire.
        /// </summary>
        private static PlayerController Maire => LycansGame.Players.SingleOrDefault(p => ExtendedRoles.Get(p) == ExtendedRole.Maire);

        [Fact]
        public void RoundStartMakesOneVillagerTheMaire()
        {
            int mark = Game.Mark;
            Game.Round();
            PlayerController maire = Maire;

            Assert.Equal(PlayerController.PlayerRole.Villager, maire.Role);
            Assert.True(Game.Logged(mark, "[Maire] Maire : " + maire.PlayerData.Username + " (index " + maire.Index + ")."));
            Game.Run("spectate " + maire.PlayerData.Username);
            Assert.Equal(maire.PlayerData.Username + " (" + Translations.Text("Maire", "Mayor", "Bürgermeister", "Alcalde", "Muhtar", "Sindaco") + ")",
                GameManager.Instance.gameUI.spectatedUsername.text);
        }

        /// <summary>Each player votes for the next one (the Maire first, the last for the Maire): one vote each, but two for whom the Maire chose.</summary>
        private static PlayerController Tally(bool active = true)
        {
            Game.Round();
            PlayerController maire = Maire;
            Game.Config<bool>("lycans.maire", "Général", "Active").Value = active;
            // Putting the Maire first makes order[1] the player the Maire votes for, which is what
            // Tally returns.
            PlayerController[] order = new[] { maire }.Concat(LycansGame.Players.Where(p => p != maire)).ToArray();
            Game.Run("state Meeting");
            for (int i = 0; i < order.Length; i++)
                Game.Run("vote " + order[i].PlayerData.Username + " " + order[(i + 1) % order.Length].PlayerData.Username);
            // Active is set back on whatever was passed, so a run with it off leaves the mod on
            // for later tests.
            Game.Config<bool>("lycans.maire", "Général", "Active").Value = true;
            return order[1];
        }

        [Fact]
        public void MairesVoteWeighsMore()
        {
            Assert.True(Tally().IsDead);
            Tally(active: false);
            // With the weight off, every player has one vote, and the tied vote kills nobody.
            Assert.DoesNotContain(LycansGame.Players, p => p.IsDead); // one vote each: a tie
        }

        [Fact]
        public void MaireOpensLockedDoorsAndOthersDoNot()
        {
            Game.Round();
            PlayerController maire = Maire, other = LycansGame.Players.First(p => p != maire && p.Role == PlayerController.PlayerRole.Villager);
            // Sorting by name picks the same two doors on every run.
            Door[] doors = Object.FindObjectsOfType<Door>().OrderBy(d => d.name).ToArray();
            foreach (Door d in doors.Take(2)) { d.IsOpen = false; d.IsLocked = true; }

            Game.Run("interact " + maire.PlayerData.Username + " " + doors[0].name, "interact " + other.PlayerData.Username + " " + doors[1].name);

            // The Maire's door opens but stays locked, so the Maire passes without unlocking it
            // for others.
            Assert.True(doors[0].IsOpen && doors[0].IsLocked);
            Assert.False(doors[1].IsOpen);
            // Unlocked again so later tests get doors that work.
            foreach (Door d in doors.Take(2)) d.IsLocked = false;
        }
    }
}
