/*
 * Tests a mod that lets a wolf in wolf form devour a villager's corpse to refill its hunger.
 * Corpse() starts a round in which player 1 is a wolf in wolf form standing at player 2's corpse.
 * Prompt fires the local raycast at a target and formats the mod's interaction text with "E" and
 * the mod's arguments. It returns null when a different interaction, or none, is shown. Each
 * corpse allows two bites of 20 hunger, capped at the maximum. The last bite removes the offer,
 * and a new round restores both bites.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using WolfEat = LycansMod.WolfCanEatDeadPlayer.Plugin;

namespace LycansMods.Tests
{
    public class WolfEatDeadTests
    {
        public WolfEatDeadTests() => Game.Start();

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(WolfEat.Guid, "Général", key);

        private static GameUI Ui => GameManager.Instance.gameUI;

        /// <summary>A fresh round; the local player is a wolf in wolf form beside a villager's corpse.</summary>
        private static PlayerController Corpse()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            PlayerController victim = Game.Player("2"); // the same corpse each round
            (alice.Role, victim.Role) = (PlayerController.PlayerRole.Wolf, PlayerController.PlayerRole.Villager);
            Game.Run("key Mouse1", "frames 1"); // wolf form
            Game.Run("kill " + victim.PlayerData.Username, "goto 1 " + victim.PlayerData.Username);
            return victim;
        }

        /// <summary>The prompt the local player sees aiming at the player, as the screen writes it; null for none.</summary>
        private static string Prompt(PlayerController target)
        {
            // Hiding the interaction first ensures that a prompt left over from an earlier raycast
            // is never read as this one.
            Ui.HideInteraction();
            Game.Player("1").UpdateRayCast(target.gameObject, 1f);
            return Ui.Interaction == "CALRINEX_UI_WOLF_EAT_DEAD"
                ? string.Format(Translations.Get(Ui.Interaction), new object[] { "E" }.Concat(Ui.InteractionArgs).ToArray()) : null;
        }

        [Fact]
        public void AWolfBesideACorpseIsOfferedToDevourIt()
        {
            PlayerController corpse = Corpse();
            Assert.True(Game.Player("1").IsWolf);
            Assert.Equal("Devour corpse (2/2)", Prompt(corpse));
        }

        [Fact]
        public void BitesFeedTheWolfUntilTheCorpseIsEaten()
        {
            PlayerController corpse = Corpse(), alice = Game.Player("1");
            alice.Hunger = 2f;
            int mark = Game.Mark;
            Game.Run("interact 1 " + corpse.PlayerData.Username, "frames 1");
            Assert.Equal(22f, alice.Hunger, 1); // a bite's 20, less a tick of hunger
            Assert.True(Game.Logged(mark, "[WolfEatDead] Loup " + alice.Index + " dévore le cadavre " + corpse.Index + ", restant=1."));
            Assert.Equal("Devour corpse (1/2)", Prompt(corpse));
            alice.Hunger = 90f;
            Game.Run("interact 1 " + corpse.PlayerData.Username, "frames 1");
            // 90 + 20 = 110, which is capped at the maximum of 100. After this second bite the
            // corpse is eaten and the prompt is gone.
            Assert.Equal(100f, alice.Hunger, 1); // MaxHunger
            Assert.Null(Prompt(corpse));
            alice.Hunger = 2f;
            Game.Run("interact 1 " + corpse.PlayerData.Username, "frames 1");
            // A bite on an eaten corpse gives nothing, so hunger stays at 2.
            Assert.Equal(2f, alice.Hunger, 1);
        }

        [Fact]
        public void ARoundStartGivesEveryCorpseItsBitesBack()
        {
            PlayerController corpse = Corpse();
            // Two interactions in one run use up both bites before the prompt is checked.
            Game.Run("interact 1 " + corpse.PlayerData.Username, "interact 1 " + corpse.PlayerData.Username, "frames 1");
            Assert.Null(Prompt(corpse));
            // Calling Corpse() again starts a new round with the same victim, whose bites are back
            // to 2/2.
            Assert.Equal("Devour corpse (2/2)", Prompt(Corpse()));
        }

        [Fact]
        public void NoOfferInHumanFormInAMeetingOrWhenOff()
        {
            PlayerController corpse = Corpse();
            // Mouse1 toggles the form, so the second press turns the player back into a wolf
            // before the meeting check.
            Game.Run("key Mouse1", "frames 1"); // human again
            Assert.Null(Prompt(corpse));
            Game.Run("key Mouse1", "frames 1");
            Game.Run("state Meeting");
            Assert.Null(Prompt(corpse));
            Game.Run("state Play");
            Setting<bool>("Active").Value = false;
            // Active is switched back on even if the assertion fails, and the prompt must then
            // reappear.
            try { Assert.Null(Prompt(corpse)); }
            finally { Setting<bool>("Active").Value = true; }
            Assert.NotNull(Prompt(corpse));
        }
    }
}
