/*
 * Tests a hiding mechanic where a player with the Little Girl extended role can hide inside the
 * scene's well. The scene scan logs one spot and adds a HideSpot component, and only that role is
 * offered the hide prompt. Hiding shrinks and freezes the player at a fixed point. Leaving, moving
 * away, dying or a return to the pregame releases her. The hidden check goes through a function
 * the mod publishes in an AppDomain slot. Dispose resets the local player's extended role to
 * Villager so later tests start plain.
 */
using System;
using System.Linq;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class HideInObjectTests : IDisposable
    {
        public HideInObjectTests() => Game.Start();

        public void Dispose() => ExtendedRoles.Set(Game.Player("1").Index, ExtendedRole.Villager);

        /// <summary>
        /// The delegate is fetched from the AppDomain slot on every call; an empty slot gives a
        /// null delegate and the call throws NullReferenceException.
        /// </summary>
        private static bool Hidden(PlayerController player) => ((Func<PlayerController, bool>)AppDomain.CurrentDomain.GetData("lycans.hide.hidden"))(player);
        private static GameUI Ui => GameManager.Instance.gameUI;

        /// <summary>A round with the local player the Little Girl, standing before the well; she hides in it.</summary>
        private static PlayerController Hide()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            ExtendedRoles.Set(alice.Index, ExtendedRole.LittleGirl);
            // The waiting frames are what let a second Hide call in the same test succeed after
            // the previous release.
            Game.Run("goto 1 Well", "frames 300", "interact 1 Curb 1"); // (5 s after any earlier exit)
            return alice;
        }

        [Fact]
        public void TheWellsOfTheSceneAreHidingSpots()
        {
            // Mark 0 searches the log from its start, so the spot count logged at load time is
            // found.
            Assert.True(Game.Logged(0, "[HideInObject] 1 cachette(s) repérée(s)."));
            Assert.Contains(GameObject.Find("Well").GetComponents<MonoBehaviour>(), c => c.GetType().Name == "HideSpot");
        }

        [Fact]
        public void TheLittleGirlIsOfferedToHideAndOthersAreNot()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            ExtendedRoles.Set(alice.Index, ExtendedRole.Villager);
            Game.Run("goto 1 Well", "look Curb 1", "frames 1");
            Assert.NotEqual("UI_CALRINEX_HIDE", Ui.Interaction);
            ExtendedRoles.Set(alice.Index, ExtendedRole.LittleGirl);
            Game.Run("frames 1");
            Assert.Equal("UI_CALRINEX_HIDE", Ui.Interaction);
        }

        [Fact]
        public void SheHidesSmallAndStillThenGetsOutInFrontOfTheWell()
        {
            PlayerController alice = Hide();
            float height = alice.transform.position.y;
            Game.Run("frames 1");
            Assert.True(Hidden(alice));
            // Hidden, she is moved to a fixed point of the well at her own height, shrunk to 0.2
            // and unable to move.
            Assert.True(Vector3.Distance(new Vector3(0f, height, -12f), alice.transform.position) < 0.01f);
            Assert.Equal(0.2f, alice.transform.localScale.x, 3);
            Assert.False(alice.IsCanMove());
            Game.Run("look Curb 1", "frames 1");
            Assert.Equal("UI_CALRINEX_EXIT_HIDE", Ui.Interaction);

            Game.Run("frames 20", "interact 1 Curb 1", "frames 50");
            Assert.False(Hidden(alice));
            // On leaving, she is set in front of the well 0.05 lower and facing forward, back at
            // full scale and free to move.
            Assert.True(Vector3.Distance(new Vector3(0f, height - 0.05f, -11.1f), alice.transform.position) < 0.01f);
            Assert.True(Vector3.Angle(Vector3.forward, alice.transform.forward) < 1f);
            Assert.Equal(Vector3.one, alice.transform.localScale);
            Assert.True(alice.IsCanMove());
            Game.Run("goto 1 Well", "interact 1 Curb 1");
            Assert.False(Hidden(alice)); // not again within 5 s
        }
    
        [Fact]
        public void MovedAwayKilledOrAtThePregameSheIsReleasedWhereSheIs()
        {
            PlayerController alice = Hide();
            // Moving her far away releases her where she ends up, within 1.1 m of the tree.
            Game.Run("goto 1 Tree 1", "frames 2");
            Assert.False(Hidden(alice));
            Assert.True(Vector3.Distance(alice.transform.position, GameObject.Find("Tree 1").transform.position) < 1.1f);

            Hide();
            Vector3 at = alice.transform.position;
            // Killed while hidden, she is released on the spot where she hid.
            Game.Run("kill 1");
            Assert.False(Hidden(alice));
            Assert.True(Vector3.Distance(at, alice.transform.position) < 0.01f);

            Hide();
            Assert.True(Hidden(alice));
            // A return to the pregame releases her too.
            Game.Run("state Pregame");
            Assert.False(Hidden(alice));
        }
    }
}
