/*
 * Tests the Kaida skin: registration, how selecting it fits her model in place of the villager,
 * the colour texture on her material, and her calibration slots. They also check that when a wolf
 * form change shows the villager mesh again, the next frame hides it while the model stays under
 * the player. Dispose deselects the skin for both players and makes player 2 a villager again,
 * because one test gives them the wolf role.
 */
using System;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SkinKaidaTests : IDisposable
    {
        private static PlayerController Me => Game.Player("1");
        private static PlayerController Bruno => Game.Player("2");

        public SkinKaidaTests()
        {
            Game.Start();
            Game.Run("state Pregame");
            // The player's own model in view (third person), as the skin calibration shows it.
            Me.ShowThirdPersonModels(true);
        }

        public void Dispose()
        {
            Skins.Select("kaida", Me, false);
            Skins.Select("kaida", Bruno, false);
            Bruno.Role = PlayerController.PlayerRole.Villager;
            Game.Run("frames 1");
        }

        [Fact]
        public void LoadRegistersKaidaAndSelectFitsHerInPlaceOfTheVillager()
        {
            Assert.Equal(("Kaida", false), ((string)Skins.Definition("kaida")[0], (bool)Skins.Definition("kaida")[1]));
            Assert.Contains("skin:kaida", ModRegistry.AllCapabilities());
            int mark = Game.Mark;
            Skins.Select("kaida", Bruno, true);
            Transform kaida = Skins.Replacement(Bruno, "SkinKaida");
            Assert.False(Bruno.villagerMeshRenderer.enabled);
            // Scale z is 1.8 × 0.82 × 0.51, about 0.753.
            Assert.Equal(1.8f * 0.82f * 0.51f, kaida.localScale.z, 3);
            Assert.Equal(-0.29f, kaida.localPosition.y, 3);
            Assert.True(Game.Logged(mark, "[SkinKaida] Skin replacement applied for player " + Bruno.Index));
            Skins.Select("kaida", Bruno, false);
            Assert.True(Bruno.villagerMeshRenderer.enabled);
        }

        [Fact]
        public void ColourCallbackPutsTheColourTextureOnHerMaterials()
        {
            Skins.Select("kaida", Bruno, true);
            Skins.Color("kaida", Bruno, 9);
            Material material = Skins.Replacement(Bruno, "SkinKaida").GetComponent<Renderer>().sharedMaterial;
            // Colour 9 puts the texture named "Color_9" on her material's base map.
            Assert.Equal("Color_9", material.GetTexture("_BaseMap").name);
        }

        [Fact]
        public void AFormChangeThatShowsTheVillagerIsHiddenAgain()
        {
            Skins.Select("kaida", Bruno, true);
            Bruno.Role = PlayerController.PlayerRole.Wolf;
            // Two toggles, each followed by a frame, turn player 2 into a wolf and back.
            Bruno.Rpc_TransformWolf();
            Game.Run("frames 1");
            Bruno.Rpc_TransformWolf();
            Game.Run("frames 1");
            // For one frame after changing back, the villager mesh is shown again.
            Assert.True(Bruno.villagerMeshRenderer.enabled);
            Game.Run("frames 1");
            // The next frame hides it again, and the model is still parented to the player.
            Assert.False(Bruno.villagerMeshRenderer.enabled);
            Assert.Same(Bruno.transform, Skins.Replacement(Bruno, "SkinKaida").parent);
        }

        [Fact]
        public void CalibrationCallbacksActOnKaida()
        {
            Vector3 eye = Me.cameraAnchorPoint.localPosition;
            Skins.Select("kaida", Me, true);
            Assert.Equal(eye + new Vector3(0f, 0f, 0.21f), Me.cameraAnchorPoint.localPosition);
            // The position setter at slot 3 is stored, read back at slot 2, and applied to the
            // model at once.
            Skins.Calibration<Action<int, Vector3>>("kaida", 3)(Me.Index, new Vector3(0f, 0.1f, 0f));
            Assert.Equal(new Vector3(0f, 0.1f, 0f), Skins.Calibration<Func<int, Vector3>>("kaida", 2)(Me.Index));
            Assert.Equal(0.1f, Skins.Replacement(Me, "SkinKaida").localPosition.y, 3);
            Skins.Visible("kaida", Me, false);
            Assert.False(Skins.Replacement(Me, "SkinKaida").gameObject.activeSelf);
            Assert.Same(Skins.Animator("kaida", Me), CustomAnimations.Animators()["skin.kaida"](Me));
            // The animator is still returned while the skin is hidden.
            Assert.NotNull(Skins.Animator("kaida", Me));
        }
    }
}
