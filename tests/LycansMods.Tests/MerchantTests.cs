/*
 * Tests the Merchant secondary role, one market at a time. Morning turns the mod on, gives the
 * local player the Merchant role over a plain villager role, sets the village score to a known 40,
 * and plays a meeting into the next morning, when the market opens. Each test then buys, passes,
 * lets time run out, lets night fall or sends requests from another player, and checks the score,
 * the held item, movement and the open panel. Dispose turns the mod off and returns to the
 * pre-game after every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class MerchantTests : IDisposable
    {
        public MerchantTests() => Game.Start();

        public void Dispose()
        {
            Active.Value = false; // off by default
            Game.Run("state Pregame");
        }

        private static BepInEx.Configuration.ConfigEntry<bool> Active => Game.Config<bool>("lycans.merchant", "Général", "Active");

        /// <summary>
        /// Reads an object array that the roles code published in AppDomain data, and calls its
        /// second entry as a setter taking a player index and a role number.
        /// </summary>
        private static void SetSecondary(PlayerController player, ExtendedRole role)
            => ((Action<int, int>)((object[])AppDomain.CurrentDomain.GetData("lycans.mods.roles.secondary"))[1])(player.Index, (int)role);

        /// <summary>A round with the local player the Merchant, played up to the morning after its first meeting.</summary>
        private static PlayerController Morning()
        {
            Active.Value = true;
            Game.Run("state Pregame");
            GameManager.LightingManager.TimeOfDay = 12f;
            Game.Round();
            PlayerController alice = Game.Player("1");
            SetSecondary(alice, ExtendedRole.Merchant);
            // Alice's main extended role stays Villager, so the market comes only from the
            // secondary role.
            ExtendedRoles.Set(alice.Index, ExtendedRole.Villager);
            alice.Item?.DestroyItem();
            // Known baseline for the sums below: a buy costs 3 (40 to 37), passing costs a 5 tax
            // (40 to 35), and a timeout after that costs another 5 (35 to 30).
            GameManager.Instance.Score = 40;
            // The market opens the morning after the first meeting. The two frames let it open
            // before the test looks.
            Game.Run("state Meeting", "state Play", "frames 2");
            return alice;
        }

        [Fact]
        public void RegistersTheMerchantAsAVillageSecondaryRole()
        {
            Assert.True(ExtendedRoles.TryGetDisplay(ExtendedRole.Merchant, out string key, out _, out _, out _, out _));
            Assert.Equal("ROLE_MERCHANT", key);
            Assert.Contains("role:Merchant", ModRegistry.AllCapabilities());
            Assert.True(ExtendedRoles.SecondaryDefinitions().ContainsKey((int)ExtendedRole.Merchant));
        }

        [Fact]
        public void AfterTheFirstMeetingTheMerchantFacesThreeOffersAndCannotMove()
        {
            int mark = Game.Mark;
            PlayerController alice = Morning();
            Assert.True(Game.Logged(mark, "[Merchant] Marché ouvert pour Alice : "));
            Assert.False(alice.IsCanMove());
            Assert.True(CursorControl.AnyPanelOpen);
            Assert.Contains(Translations.Text("MARCHÉ DU MATIN", "MORNING MARKET"), GUI.Shown);
            Assert.Contains(Translations.Text("Coût : 3 récolte", "Cost: 3 harvest"), GUI.Shown);
            Assert.Contains(Translations.Text("Ne rien prendre  ·  taxe de 5 récolte", "Take nothing  ·  5 harvest tax"), GUI.Shown);
        }
    
        [Fact]
        public void BuyingPaysThePriceGivesTheItemAndClosesWithoutTax()
        {
            PlayerController alice = Morning();
            // Alpha1 picks the first of the three offers.
            Game.Run("key Alpha1", "frames 1");
            Assert.Equal(37, GameManager.Instance.Score);
            Assert.NotNull(alice.Item);
            Assert.True(alice.IsCanMove());
            Assert.False(CursorControl.AnyPanelOpen);
            Assert.DoesNotContain(Translations.Text("MARCHÉ DU MATIN", "MORNING MARKET"), GUI.Shown);
        }

        [Fact]
        public void TakingNothingOrRunningOutOfTimeTaxesTheVillage()
        {
            PlayerController alice = Morning();
            // The click is scaled from a 1080-pixel layout. On a 1080-high screen the unit is 1
            // and the y is 367.2 + 416, which the cast cuts to 783: the "take nothing" choice,
            // judging by the tax that follows.
            float unit = Screen.height / 1080f;
            Game.Run($"mouse {Screen.width / 2} {(int)(Screen.height * 0.34f + 416f * unit)}", "key Mouse0", "frames 1");
            Assert.Equal(35, GameManager.Instance.Score);
            Assert.Contains(Translations.Text("Le Marchand n'a rien acheté : le village paie une taxe de 5 récolte.",
                "The Merchant bought nothing: the village pays a 5 harvest tax."), GUI.Shown);
            Assert.True(alice.IsCanMove());

            // The debug reset of the role opens the market again the same morning; its time runs out.
            Game.Config<int>("lycans.merchant", "Général", "DureeSecondes").Value = 10;
            try
            {
                ((Dictionary<int, Action<PlayerController>>)AppDomain.CurrentDomain.GetData("lycans.mods.roles.debugreset"))[(int)ExtendedRole.Merchant](alice);
                Game.Run("frames 2");
                Assert.False(alice.IsCanMove());
                Game.Run("frames 500");
            }
            finally { Game.Config<int>("lycans.merchant", "Général", "DureeSecondes").Value = 30; }
            // The second market timed out with nothing bought, so the tax comes off again: 35 to
            // 30.
            Assert.Equal(30, GameManager.Instance.Score);
            Assert.True(alice.IsCanMove());
        }

        [Fact]
        public void NightfallClosesTheMarketWithoutTaxAndThePregameShutsIt()
        {
            PlayerController alice = Morning();
            // Nightfall closes the open market, but the score stays at 40 because no tax is taken.
            Game.Clock(20f);
            Assert.Equal(40, GameManager.Instance.Score);
            Assert.True(alice.IsCanMove());
            Assert.False(CursorControl.AnyPanelOpen);

            Morning();
            int mark = Game.Mark;
            Game.Run("state Pregame");
            Assert.False(CursorControl.AnyPanelOpen);
            GameManager.LightingManager.TimeOfDay = 12f;
            // A fresh game at noon has had no meeting yet, so no market opens, as the missing log
            // line shows.
            Game.Run("state Play", "frames 5"); // no meeting yet in this game
            Assert.False(Game.Logged(mark, "[Merchant] Marché ouvert"));
        }

        [Fact]
        public void TheHostRefusesABuyTheVillageCannotPayAndAnotherPlayersBuyOrPass()
        {
            PlayerController alice = Morning();
            // Player 2 is not the Merchant, so both requests are refused and the score stays at
            // 40.
            ActionRequests.Request("market.buy", Game.Player("2"), 0);
            ActionRequests.Request("market.pass", Game.Player("2"), 0);
            Assert.Equal(40, GameManager.Instance.Score);
            // A score of 2 is below the cost of 3. The buy is refused, no item is given and the
            // panel stays open, so Alice still cannot move.
            GameManager.Instance.Score = 2;
            Game.Run("key Alpha1", "frames 1");
            Assert.Equal(2, GameManager.Instance.Score);
            Assert.Null(alice.Item);
            Assert.False(alice.IsCanMove());
        }
    }
}
