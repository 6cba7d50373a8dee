/*
 * Tests the hunter revenge rule: when the living hunter dies, his role and an empty gun pass
 * silently to a living plain villager. Only the heir's UI shows the gun. RoundWithHeir makes one
 * chosen player the only candidate by giving every other villager the Judge extended role, which
 * the transfer skips. The remaining revenge count is logged, refilled on each pregame and settable
 * from the config panel. With no heir, the revenge is kept for a later hunter death. The setting
 * is off by default, so the constructor turns it on and Dispose turns it off again.
 */
using System;
using System.Linq;
using LycansMods.Shared;
using Xunit;

namespace LycansMods.Tests
{
    public class HunterRevengeTests : IDisposable
    {
        public HunterRevengeTests()
        {
            Game.Start();
            Active.Value = true;
        }

        public void Dispose() => Active.Value = false; // off by default

        private static BepInEx.Configuration.ConfigEntry<bool> Active => Game.Config<bool>("lycans.hunter-revenge", "Général", "Active");
        /// <summary>
        /// Picks the first living hunter; after a transfer this is the heir, so each kill line
        /// reads it again.
        /// </summary>
        private static PlayerController Hunter => LycansGame.Players.First(p => p.Role == PlayerController.PlayerRole.Hunter && !p.IsDead);

        /// <summary>A fresh round where only this player is a living villager without a special role.</summary>
        private static PlayerController RoundWithHeir(PlayerController heir = null)
        {
            Game.Round();
            heir = heir ?? LycansGame.Players.First(p => p.Role == PlayerController.PlayerRole.Villager);
            if (heir.Role != PlayerController.PlayerRole.Villager) // his role goes to a villager: one wolf, one hunter remain
            {
                LycansGame.Players.First(p => p.Role == PlayerController.PlayerRole.Villager).Role = heir.Role;
                heir.Role = PlayerController.PlayerRole.Villager;
            }
            // Making every other villager a Judge leaves the heir as the only candidate for the
            // transfer.
            foreach (PlayerController p in LycansGame.Players.Where(p => p != heir && p.Role == PlayerController.PlayerRole.Villager))
                ExtendedRoles.Set(p.Index, ExtendedRole.Judge); // a role of another plug-in
            ExtendedRoles.Set(heir.Index, ExtendedRole.Villager);
            return heir;
        }

        [Fact]
        public void AVillagerTakesTheDeadHuntersEmptyGun()
        {
            PlayerController heir = RoundWithHeir();
            int mark = Game.Mark;
            // Killing by username runs the normal death path that triggers the transfer.
            Game.Run("kill " + Hunter.PlayerData.Username);

            Assert.Equal(PlayerController.PlayerRole.Hunter, heir.Role);
            Assert.False(heir.IsGunLoaded);
            Assert.Equal(ExtendedRole.Hunter, ExtendedRoles.Get(heir));
            // One revenge was used, so 0 remain, and the heir's own death then logs that none is
            // left.
            Assert.True(Game.Logged(mark, "[HunterRevenge] Rôle Hunter transféré au joueur index " + heir.Index + ", revanches restantes=0"));

            Game.Run("kill " + heir.PlayerData.Username);
            Assert.True(Game.Logged(mark, "[HunterRevenge] Plus de revanche disponible."));
        }

        [Fact]
        public void TheTakeoverIsSilent()
        {
            PlayerController heir = RoundWithHeir();
            // Comparing the UI message count before and after shows that no announcement was
            // added.
            int shown = GameManager.Instance.gameUI.Messages.Count;
            Game.Run("kill " + Hunter.PlayerData.Username);
            Assert.Equal(PlayerController.PlayerRole.Hunter, heir.Role);
            Assert.Equal(shown, GameManager.Instance.gameUI.Messages.Count);
        }

        [Fact]
        public void WithoutAnHeirTheRevengeIsKept()
        {
            PlayerController heir = RoundWithHeir();
            // With the heir a Judge too there is no candidate, and the revenge is not spent.
            ExtendedRoles.Set(heir.Index, ExtendedRole.Judge);
            int mark = Game.Mark;
            Game.Run("kill " + Hunter.PlayerData.Username);
            Assert.True(Game.Logged(mark, "[HunterRevenge] Aucun villageois disponible"));

            ExtendedRoles.Set(heir.Index, ExtendedRole.Villager);
            // An alchemist is turned into a hunter to give a second hunter death, and the kept
            // revenge now reaches the heir.
            LycansGame.Players.First(p => p.Role == PlayerController.PlayerRole.Alchemist).Role = PlayerController.PlayerRole.Hunter;
            Game.Run("kill " + Hunter.PlayerData.Username);
            Assert.Equal(PlayerController.PlayerRole.Hunter, heir.Role);
        }

        [Fact]
        public void OnlyTheHeirsScreenShowsTheGun()
        {
            // The local player is made the heir so the local UI can be checked.
            RoundWithHeir(LycansGame.Player("1"));
            Game.Run("kill " + Hunter.PlayerData.Username);
            GameUI ui = GameManager.Instance.gameUI;
            Assert.Equal(PlayerController.PlayerRole.Hunter, ui.Role);
            Assert.Equal("UI_ACTION_GUN_ON", ui.Action);
            Assert.Equal(Managers.InputActionName.AIM, ui.ActionInput);
        }

        [Fact]
        public void RevengesRefillAtEachNewGameAndFromThePanel()
        {
            int mark = Game.Mark;
            Game.Run("state Pregame");
            Assert.True(Game.Logged(mark, "[HunterRevenge] Revanches réinitialisées : 1"));

            PlayerController heir = RoundWithHeir();
            Game.Run("kill " + Hunter.PlayerData.Username);
            // Setting the panel's single field to 1 refills one revenge mid-game, so the heir's
            // death passes the role on to a second plain villager.
            ModConfigRegistry.Sections.Single(s => s.ModName == "Lycans Hunter Revenge").Fields.Single().SetRaw(1f);
            PlayerController second = LycansGame.Players.First(p => p.Role == PlayerController.PlayerRole.Alchemist);
            second.Role = PlayerController.PlayerRole.Villager;
            ExtendedRoles.Set(second.Index, ExtendedRole.Villager);
            Game.Run("kill " + heir.PlayerData.Username);
            Assert.Equal(PlayerController.PlayerRole.Hunter, second.Role);
        }
    }
}
