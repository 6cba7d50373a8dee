/*
 * Tests for the crystal item, which joins the item draw while its mod is active, lets its holder
 * open a closed portal for a set time and is used up in doing so. Each test starts the game again.
 * The helper gives the local player a crystal next to the first portal, which is closed. The tests
 * then check the interaction prompt, the effect of using the crystal and where a held crystal is
 * kept.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using Crystal = LycansMod.CrystalItem.Plugin;
using CrystalItem = LycansMod.CrystalItem.CrystalItem;

namespace LycansMods.Tests
{
    public class CrystalTests
    {
        /// <summary>
        /// The counter is static so that every crystal spawned across all tests gets a unique name,
        /// which the "interact" command needs in order to pick out the right object.
        /// </summary>
        private static int _count;

        public CrystalTests() => Game.Start();

        private static ConfigEntry<bool> Active => Game.Config<bool>(Crystal.Guid, "Général", "Active");

        private static Portal Portal => GameObject.Find("Portal 1").GetComponent<Portal>();

        private static GameUI Ui => GameManager.Instance.gameUI;

        /// <summary>A fresh round, the first portal closed; a crystal appears beside the local player, who takes it.</summary>
        private static CrystalItem Take()
        {
            Game.Round();
            Portal.ResetPortal();
            PlayerController alice = Game.Player("1");
            // The player's current item is destroyed first so their hands are free to take the
            // crystal.
            alice.Item?.DestroyItem(); // the Chef's ladle
            var crystal = (CrystalItem)CustomItems.Spawn("CrystalItem", alice.transform.position + Vector3.forward, Quaternion.identity);
            crystal.name = "Cristal " + ++_count;
            Game.Run("interact 1 " + crystal.name);
            return crystal;
        }

        [Fact]
        public void ActiveByDefaultTheCrystalJoinsTheItemDraw()
        {
            Assert.True(Game.Logged(0, "Lycans Crystal Item 1.0.3 chargé (actif=True)."));
            Assert.Equal(3f, Game.Config<float>(Crystal.Guid, "Général", "OuvertureSecondes").Value);
            Assert.Equal(("Crystal", "crystal_05_icon"), (CustomItems.NameOf("CrystalItem"), CustomItems.IconOf("CrystalItem").name));
            Item item = CustomItems.Spawn("CrystalItem", Vector3.zero, Quaternion.identity);
            Assert.IsType<CrystalItem>(item);
            // The visual child is scaled by half, and the item is in the draw pool only while
            // Active is true. The finally block restores Active even if the assertion fails.
            Assert.Equal(Vector3.one * 0.5f, item.transform.Find("CrystalItemVisual").localScale);
            Assert.True(Game.Pooled("CrystalItem"));
            Active.Value = false;
            try { Assert.False(Game.Pooled("CrystalItem")); }
            finally { Active.Value = true; }
        }

        [Fact]
        public void AimingAClosedPortalWithTheCrystalOffersToOpenIt()
        {
            Take();
            PlayerController alice = Game.Player("1");
            GameObject arch = Portal.transform.Find("Arch").gameObject;
            // Aiming at the arch child makes the whole portal the target, so the prompt appears
            // through any part of the portal.
            alice.UpdateRayCast(arch, 2f);
            Assert.Equal("UI_CALRINEX_ACTIVATE_PORTAL", Ui.Interaction);
            Assert.Same(Portal.gameObject, alice._targetObject);
            Assert.Equal("Activate portal", Translations.Get("UI_CALRINEX_ACTIVATE_PORTAL"));

            // The prompt needs three things at once: a closed portal, the mod being active and the
            // crystal in hand. Each block below takes away one of these.
            Portal.Active = true;
            alice.UpdateRayCast(arch, 2f);
            Assert.NotEqual("UI_CALRINEX_ACTIVATE_PORTAL", Ui.Interaction);
            Portal.ResetPortal();
            Active.Value = false;
            try { alice.UpdateRayCast(arch, 2f); Assert.NotEqual("UI_CALRINEX_ACTIVATE_PORTAL", Ui.Interaction); }
            finally { Active.Value = true; }
            alice.Item.DestroyItem();
            alice.UpdateRayCast(arch, 2f);
            Assert.NotEqual("UI_CALRINEX_ACTIVATE_PORTAL", Ui.Interaction);
        }

        [Fact]
        public void UsedAtAClosedPortalItOpensItForAWhileAndIsGone()
        {
            CrystalItem crystal = Take();
            PlayerController alice = Game.Player("1");
            Game.Run("key Q", "frames 1");
            // With no portal aimed at and none within 3 m, pressing Q does nothing and the crystal
            // stays in hand.
            Assert.Same(crystal, alice.Item); // no portal aimed at nor within 3 m

            Game.Run("goto 1 Portal 1"); // the nearest closed portal, 1 m away
            int mark = Game.Mark;
            Game.Run("key Q", "frames 1");
            Assert.True(Portal.Active);
            Assert.True(Portal.portalEffects.activeSelf); // Rpc_DisplayLight
            Assert.True(Game.Logged(mark, "[Crystal] Portail ouvert pour 3 s."));
            Assert.Null(alice.Item);
            // Unity's overloaded == reports a destroyed object as null, which shows that the
            // crystal was consumed.
            Assert.True(crystal == null);
            // The 3 s opening is still running after 140 frames and has ended by 160, so it ends
            // somewhere in that window of frames.
            Game.Run("frames 140");
            Assert.True(Portal.Active);
            Game.Run("frames 20");
            Assert.False(Portal.Active);
        }

        [Fact]
        public void APickedUpCrystalIsParkedHiddenAtTheOrigin()
        {
            CrystalItem crystal = Take();
            // A held crystal is moved to the world origin and deactivated, rather than following
            // the player's hand.
            Assert.Equal((Vector3.zero, false), (crystal.transform.position, crystal.gameObject.activeSelf));
        }
    }
}
