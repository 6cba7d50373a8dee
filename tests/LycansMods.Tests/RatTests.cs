/*
 * Tests for the Rat, a villager who gathers loot into his own counter instead of the village
 * score. Becoming the Rat and the score are read from the shared RatState on the network carrier.
 * RoundWithGoalReached lowers the goal to 10 just long enough for ten loot pickups, and saves the
 * village score in _villageScore so a later check can compare against it. The later tests go on
 * from that state through meetings, a death and the Active switch.
 */
using System.Linq;
using LycansMod.Rat;
using LycansMods.Shared;
using Xunit;

namespace LycansMods.Tests
{
    public class RatTests
    {
        public RatTests() => Game.Start();

        private static RatState State => ModNetworkHub.Carrier.GetComponent<RatState>();
        /// <summary>
        /// SingleOrDefault gives null when nobody is the Rat and throws if more than one player is.
        /// </summary>
        private static PlayerController Rat => LycansGame.Players.SingleOrDefault(p => ExtendedRoles.Get(p) == ExtendedRole.Rat);
        private static GameUI Ui => GameManager.Instance.gameUI;
        /// <summary>
        /// The village score saved before the loot pickups; LootFillsTheRatsCounterNotTheVillages
        /// checks that it has not changed.
        /// </summary>
        private static int _villageScore;

        /// <summary>A round whose Rat collects loot up to a goal of 10 (Stage 1).</summary>
        private static PlayerController RoundWithGoalReached()
        {
            Game.Round();
            var goal = Game.Config<int>("lycans.rat", "Général", "RecolteRequise");
            goal.Value = 10;
            PlayerController rat = Rat;
            _villageScore = GameManager.Instance.Score;
            try
            {
                Game.Run("frames 1");
                // Ten pickups from "Loot 1" to "Loot 10" reach the goal of 10 and move Stage to 1;
                // the goal goes back to 500 only after the loop.
                for (int i = 1; i <= 10; i++) Game.Run("interact " + rat.PlayerData.Username + " Loot " + i);
            }
            finally { goal.Value = 500; }
            return rat;
        }

        [Fact]
        public void RoundStartMakesOneVillagerTheRat()
        {
            int mark = Game.Mark;
            Game.Round();

            Assert.Equal(PlayerController.PlayerRole.Villager, Rat.Role);
            Assert.True(Game.Logged(mark, "[Rat] Rat : " + Rat.PlayerData.Username + " (index " + Rat.Index + ")."));
            Assert.Equal(0, State.Score);
            Assert.Equal(0, State.Stage);
        }

        [Fact]
        public void LootFillsTheRatsCounterNotTheVillages()
        {
            int mark = Game.Mark;
            RoundWithGoalReached();

            Assert.Equal(10, State.Score);
            Assert.Equal(1, State.Stage);
            Assert.Equal(_villageScore, GameManager.Instance.Score);
            Assert.True(Game.Logged(mark, "[Rat] Objectif atteint (10/10)"));
        }

        [Fact]
        public void LocalRatSeesHisScoreEachFrame()
        {
            Game.Round();
            PlayerController local = LycansGame.Player("1");
            // the Rat is drawn among plain villagers: let the local player be that one
            local.Role = PlayerController.PlayerRole.Villager;
            // Moves the Rat role from the drawn player to the local one so the local HUD shows the
            // Rat's counter.
            ExtendedRoles.Set(Rat.Index, ExtendedRole.Villager);
            ExtendedRoles.Set(local.Index, ExtendedRole.Rat);
            Game.Run("frames 1");
            string first = Ui.Action;
            Game.Run("frames 1");

            // The two frames show the two score keys, one per frame in either order, hence the
            // sort before comparing.
            Assert.Equal(new[] { "RAT_UI_SCORE", "RAT_UI_SCORE_2" }, new[] { first, Ui.Action }.OrderBy(k => k));
            // With no loot yet, the arguments are the score 0 and the default goal 500.
            Assert.Equal(new object[] { 0, 500 }, Ui.ActionArgs);
        }

        [Fact]
        public void SpectatorsSeeTheRatWithHisScore()
        {
            Game.Round();
            Game.Run("spectate " + Rat.PlayerData.Username);
            Assert.Equal(Rat.PlayerData.Username + " (" + Translations.Get("ROLE_RAT") + ") [0/500]", Ui.spectatedUsername.text);
        }

        [Fact]
        public void SurvivingAMeetingAndANightWins()
        {
            RoundWithGoalReached();
            Game.Run("state Meeting");
            // The first meeting after the goal is reached gives Stage 2, and a play phase followed
            // by another meeting gives Stage 3, which ends the game.
            Assert.Equal(2, State.Stage);
            Game.Run("state Play", "state Meeting");

            Assert.Equal(3, State.Stage);
            // The Rat's win ends the game as a wolf win with its own transition text and the
            // wolves' recap.
            Assert.True(GameManager.Instance.IsFinished && GameManager.Instance.WolfWin);
            Assert.Equal("UI_RAT_WIN", Ui.TransitionText);
            Assert.True(Ui.WolvesRecapShown);
        }

        [Fact]
        public void DeadRatFallsBackToStageZero()
        {
            PlayerController rat = RoundWithGoalReached();
            Game.Run("kill " + rat.PlayerData.Username, "state Meeting");
            // When the Rat dies, Stage falls back to 0 and the score of 10 is kept.
            Assert.Equal(0, State.Stage);
            Assert.Equal(10, State.Score);
        }

        [Fact]
        public void InactiveMeansNobodyIsTheRat()
        {
            Game.Round();
            PlayerController rat = Rat;
            var active = Game.Config<bool>("lycans.rat", "Général", "Active");
            active.Value = false;
            int village = GameManager.Instance.Score;
            try
            {
                Game.Run("frames 1", "interact " + rat.PlayerData.Username + " Loot 1");
                Assert.False(State.Enabled);
                // With Active off, the state reports disabled and a pickup adds 1 to the village
                // score; the finally block turns it back on and runs a frame so the change takes
                // effect.
                Assert.Equal(village + 1, GameManager.Instance.Score);
            }
            finally { active.Value = true; Game.Run("frames 1"); }
        }
    }
}
