/*
 * Tests the archer skin through the Skins helper: the definition it registers, how selecting it
 * swaps the villager mesh for a scaled replacement, how the camera anchor offset is kept each
 * frame, and what its calibration slots do. Each test starts a fresh game in Pregame with the
 * local player's third-person models shown. Dispose deselects the skin for both players and runs a
 * frame, so every test begins with the game look.
 */
using System;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SkinArcherTests : IDisposable
    {
        /// <summary>
        /// Player "1" is the local player whose camera anchor the skin shifts; player "2" is a
        /// second player used for the model checks.
        /// </summary>
        private static PlayerController Me => Game.Player("1");
        private static PlayerController Bruno => Game.Player("2");

        public SkinArcherTests()
        {
            Game.Start();
            Game.Run("state Pregame");
            // The player's own model in view (third person), as the skin calibration shows it.
            Me.ShowThirdPersonModels(true);
        }

        public void Dispose()
        {
            Skins.Select("archer", Me, false);
            Skins.Select("archer", Bruno, false);
            Game.Run("frames 1");
        }

        [Fact]
        public void LoadRegistersTheArcherAndSelectFitsHimWithoutColours()
        {
            Assert.Equal(("Archer", false), ((string)Skins.Definition("archer")[0], (bool)Skins.Definition("archer")[1]));
            Assert.Contains("skin:archer", ModRegistry.AllCapabilities());
            // The mark is taken before Select, so Logged only matches lines written after it.
            int mark = Game.Mark;
            Skins.Select("archer", Bruno, true);
            Transform archer = Skins.Replacement(Bruno, "SkinArcher");
            Assert.False(Bruno.villagerMeshRenderer.enabled);
            // Scale is 1.8 × 0.82 × the archer's y calibration of 0.52 (see slot 0 below), about
            // 0.768.
            Assert.Equal(1.8f * 0.82f * 0.52f, archer.localScale.y, 3);
            Assert.Equal(0.71f, archer.localPosition.y, 3);
            // The material is read before the colour call, and it still has no base map
            // afterwards: the archer takes no colour texture.
            Material material = archer.GetComponent<Renderer>().sharedMaterial;
            Skins.Color("archer", Bruno, 4);
            Assert.Null(material.GetTexture("_BaseMap"));
            Assert.True(Game.Logged(mark, "[SkinArcher] Skin replacement applied for player " + Bruno.Index));
            Skins.Select("archer", Bruno, false);
            Assert.True(Bruno.villagerMeshRenderer.enabled);
        }

        [Fact]
        public void EachFrameTheCameraOffsetFollowsTheGamesAnchor()
        {
            Vector3 eye = Me.cameraAnchorPoint.localPosition;
            Skins.Select("archer", Me, true);
            Assert.Equal(eye + new Vector3(0f, 0f, 0.23f), Me.cameraAnchorPoint.localPosition);
            // The game lowers its anchor (crouch): the offset stays on top of the new place, once.
            Me.cameraAnchorPoint.localPosition += new Vector3(0f, -0.6f, 0f);
            Game.Run("frames 3");
            Assert.Equal(1f, Me.cameraAnchorPoint.localPosition.y, 4);
            Assert.Equal(0.23f, Me.cameraAnchorPoint.localPosition.z, 4);
            Skins.Select("archer", Me, false);
            // Deselecting removes only the skin's offset, not the test's -0.6, so the starting
            // anchor is put back by hand.
            Me.cameraAnchorPoint.localPosition = eye;
        }

        [Fact]
        public void CalibrationCallbacksActOnTheArcher()
        {
            Skins.Select("archer", Me, true);
            Assert.Equal(new Vector3(0.52f, 0.52f, 0.51f), Skins.Calibration<Func<int, Vector3>>("archer", 0)(Me.Index));
            // The camera setter clamps: -3 on x is stored as -2, as the getter at slot 4 shows.
            Skins.Calibration<Action<int, Vector3>>("archer", 5)(Me.Index, new Vector3(-3f, 0f, 0f));
            Assert.Equal(new Vector3(-2f, 0f, 0f), Skins.Calibration<Func<int, Vector3>>("archer", 4)(Me.Index));
            // Slot 6 toggles the original villager mesh: the first call shows it and keeps it
            // shown, and the second hides it again.
            Skins.Calibration<Action<int>>("archer", 6)(Me.Index);
            Game.Run("frames 2");
            Assert.True(Me.villagerMeshRenderer.enabled);                 // kept shown past the next frames
            Skins.Calibration<Action<int>>("archer", 6)(Me.Index);
            Game.Run("frames 2");
            Assert.False(Me.villagerMeshRenderer.enabled);
            Skins.Visible("archer", Me, false);
            Assert.False(Skins.Replacement(Me, "SkinArcher").gameObject.activeSelf);
            // The animator from definition slot 5 is the one registered with CustomAnimations
            // under "skin.archer".
            Assert.Same(Skins.Animator("archer", Me), CustomAnimations.Animators()["skin.archer"](Me));
        }
    }
}
