/*
 * Tests the Chef role. At round start the host picks one villager as Chef and mirrors its settings
 * into a networked ChefState. Loot feeds the Chef double, and the Chef can pass hunger to a hungry
 * player while keeping some for itself. The Chef also gets a ladle each round and each meeting.
 * LocalChefRound moves the role onto the local player, because only the local player's aim is
 * followed by the game here. Hunger drains a little every frame, so hunger values are compared
 * with a tolerance of 0.05.
 */
using System.Linq;
using LycansMod.Chef;
using LycansMods.Shared;
using Xunit;

namespace LycansMods.Tests
{
    public class ChefTests
    {
        public ChefTests() => Game.Start();

        /// <summary>
        /// The state component lives on the shared network carrier object rather than on any
        /// player.
        /// </summary>
        private static ChefState State => ModNetworkHub.Carrier.GetComponent<ChefState>();
        /// <summary>
        /// SingleOrDefault returns null when no one is Chef and throws if two are, so each use also
        /// checks that there is at most one.
        /// </summary>
        private static PlayerController Chef => LycansGame.Players.SingleOrDefault(p => ExtendedRoles.Get(p) == ExtendedRole.Chef);
        private static GameUI Ui => GameManager.Instance.gameUI;
        // (hunger drains a little each frame: values are compared to 0.05)

        /// <summary>A round whose Chef is the local player (the one whose aim the game follows here), next to a plain villager.</summary>
        private static (PlayerController chef, PlayerController target) LocalChefRound()
        {
            Game.Round();
            PlayerController local = LycansGame.Player("1");
            // The local player is made a base-game villager first, because the Chef is drawn among
            // villagers.
            local.Role = PlayerController.PlayerRole.Villager;
            // The drawn Chef must be demoted before the local player is promoted; otherwise two
            // Chefs exist and the Chef property throws.
            ExtendedRoles.Set(Chef.Index, ExtendedRole.Villager);
            ExtendedRoles.Set(local.Index, ExtendedRole.Chef);
            // The target must be neither the local player nor a wolf, so that the share offer
            // applies to them.
            PlayerController target = LycansGame.Players.First(p => p != local && p.Role != PlayerController.PlayerRole.Wolf);
            Game.Run("goto 1 " + target.PlayerData.Username);
            return (local, target);
        }

        [Fact]
        public void RoundStartMakesOneVillagerTheChef()
        {
            // The mark is taken before the round so the Chef announcement written during
            // Game.Round can be found.
            int mark = Game.Mark;
            Game.Round();
            PlayerController chef = Chef;

            Assert.Equal(PlayerController.PlayerRole.Villager, chef.Role);
            Assert.True(Game.Logged(mark, "[Chef] Chef : " + chef.PlayerData.Username + " (index " + chef.Index + ")."));
            Game.Run("spectate " + chef.PlayerData.Username);
            // The spectator label adds the role name in the current language, picked from the six
            // translations passed here.
            Assert.Equal(chef.PlayerData.Username + " (" + Translations.Text("Chef", "Chef", "Koch", "Cocinero", "Aşçı", "Cuoco") + ")", Ui.spectatedUsername.text);
            // Game.Seen reports what is visible, so the label must actually be on screen, not just
            // set.
            Assert.Contains(Ui.spectatedUsername.text, Game.Seen());
        }

        [Fact]
        public void HostMirrorsTheConfigInTheNetworkedState()
        {
            var amount = Game.Config<int>("lycans.chef", "Général", "EndurancePartagee");
            var active = Game.Config<bool>("lycans.chef", "Général", "Active");
            amount.Value = 7;
            active.Value = false;
            try
            {
                // One frame is enough for the host to copy the changed settings into the networked
                // state.
                Game.Run("frames 1");
                Assert.Equal(7, State.ShareAmount);
                Assert.False(State.Enabled);
            }
            finally { amount.Value = 5; active.Value = true; Game.Run("frames 1"); }
        }

        [Fact]
        public void LootFeedsTheChefTwice()
        {
            Game.Round();
            PlayerController chef = Chef;
            chef.Hunger = 30f;
            Game.Run("interact " + chef.PlayerData.Username + " Loot 1");
            // From 30 to 50 is a gain of 20 from a single loot.
            Assert.Equal(50f, chef.Hunger, 0.05f);

            chef.Hunger = 90f;
            Game.Run("interact " + chef.PlayerData.Username + " Loot 2");
            // Starting at 90, the gain is capped at the 100 maximum.
            Assert.Equal(100f, chef.Hunger, 0.05f);
        }

        [Fact]
        public void AimingAtAHungryPlayerOffersToShare()
        {
            var (chef, target) = LocalChefRound();
            target.Hunger = 4f;
            chef.UpdateRayCast(target.gameObject, 1f); // what the local player's aim finds
            Assert.Equal("CHEF_UI_SHARE_STAMINA", Ui.Interaction);
            // The argument 5 is the configured share amount, shown in the prompt.
            Assert.Equal(new object[] { 5 }, Ui.InteractionArgs);
        }

        [Fact]
        public void SharingMovesHungerToTheTarget()
        {
            var (chef, target) = LocalChefRound();
            target.Hunger = 4f;
            int mark = Game.Mark;
            Game.Run("interact 1 " + target.PlayerData.Username);

            // The Chef starts the round at 100; sharing moves 5, leaving 95 and raising the target
            // from 4 to 9.
            Assert.Equal(95f, chef.Hunger, 0.05f);
            Assert.Equal(9f, target.Hunger, 0.05f);
            Assert.True(Game.Logged(mark, "[Chef] " + chef.Index + " donne 5 d'endurance à " + target.Index + "."));

            chef.Hunger = 3f; // the Chef keeps 1
            target.Hunger = 4f;
            Game.Run("interact 1 " + target.PlayerData.Username);
            // With only 3, the Chef gives 2 and keeps 1, so the target goes from 4 to 6 rather
            // than 9.
            Assert.Equal(1f, chef.Hunger, 0.05f);
            Assert.Equal(6f, target.Hunger, 0.05f);
        }

        [Fact]
        public void ChefGetsALadleEachRoundAndMeeting()
        {
            Game.Round();
            PlayerController chef = Chef;
            // The ladle's item type is SpatulaItem; the null-conditional makes an empty hand fail
            // the comparison instead of throwing.
            Assert.Equal("SpatulaItem", chef.Item?.GetType().Name);

            chef.Item.DestroyItem();
            // After the ladle is destroyed, entering a meeting must hand out a new one.
            Game.Run("state Meeting");
            Assert.Equal("SpatulaItem", chef.Item?.GetType().Name);
        }
    }
}
