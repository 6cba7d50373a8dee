/*
 * Tests the gardener skin: its registration and load message, and how selecting it replaces the
 * villager with a model scaled and placed by calibration and textured in the player's colour. They
 * also check that a colour texture file beside the plug-ins wins over the bundle's texture, and
 * that a destroyed model is rebuilt after the game look returns. The constructor and Dispose give
 * every test a fresh Pregame game and leave both players unskinned.
 */
using System;
using System.IO;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SkinGardenerTests : IDisposable
    {
        // A 1×1 PNG, as a player would drop a colour texture beside the mods.
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==";
        private static PlayerController Me => Game.Player("1");
        private static PlayerController Bruno => Game.Player("2");
        /// <summary>
        /// Reads the base map of the player's gardener replacement, so the replacement must exist
        /// when this is called.
        /// </summary>
        private static Texture BaseMap(PlayerController p) => Skins.Replacement(p, "SkinGardener").GetComponent<Renderer>().sharedMaterial.GetTexture("_BaseMap");

        public SkinGardenerTests()
        {
            Game.Start();
            Game.Run("state Pregame");
            // The player's own model in view (third person), as the skin calibration shows it.
            Me.ShowThirdPersonModels(true);
        }

        public void Dispose()
        {
            Skins.Select("gardener", Me, false);
            Skins.Select("gardener", Bruno, false);
            Game.Run("frames 1");
        }

        [Fact]
        public void LoadRegistersTheGardenerSkin()
        {
            Assert.Equal(("Jardinier", false), ((string)Skins.Definition("gardener")[0], (bool)Skins.Definition("gardener")[1]));
            Assert.True(PlayerSkins.Calibrations().ContainsKey("gardener"));
            Assert.Contains("skin:gardener", ModRegistry.AllCapabilities());
            // Mark 0 searches the whole log, because the load line is written when the plug-in
            // loads, before any test can take a mark.
            Assert.True(Game.Logged(0, "Lycans Skin Jardinier 1.0.5 chargé."));
        }

        [Fact]
        public void SelectDressesTheVillagerAsAGardenerInTheirColour()
        {
            int mark = Game.Mark;
            Skins.Select("gardener", Bruno, true);
            Transform gardener = Skins.Replacement(Bruno, "SkinGardener");
            Assert.False(Bruno.villagerMeshRenderer.enabled);
            // Scale is 1.8 × 0.82 × calibration, with calibration (0.54, 0.53, 0.53): x is about
            // 0.797 and y about 0.782.
            Assert.Equal(1.8f * 0.82f * 0.54f, gardener.localScale.x, 3);
            Assert.Equal(1.8f * 0.82f * 0.53f, gardener.localScale.y, 3);
            Assert.Equal(-0.29f, gardener.localPosition.y, 3);
            // Without a texture file, the base map is the bundle's texture named "Color_" plus the
            // player's colour number.
            Assert.Equal("Color_" + PlayerColors.Get(Bruno), BaseMap(Bruno).name);
            Assert.True(Game.Logged(mark, "[SkinGardener] Skin replacement applied for player " + Bruno.Index));
            Skins.Select("gardener", Bruno, false);
            Assert.True(Bruno.villagerMeshRenderer.enabled);
        }

        [Fact]
        public void ColourTextureFileComesBeforeTheBundle()
        {
            // The file name ends in the colour number, so only colour 21 finds this file.
            string file = Path.Combine(BepInEx.Paths.PluginPath, "Assets", "materials", "peasent_gardener_21.png");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, Convert.FromBase64String(Png));
            try
            {
                Skins.Select("gardener", Bruno, true);
                Skins.Color("gardener", Bruno, 21);
                // The name without its extension and a width of 1 show the texture came from the
                // file, not from the bundle.
                Assert.Equal(("peasent_gardener_21", 1), (BaseMap(Bruno).name, BaseMap(Bruno).width));
                // Colour 22 has no file beside the plug-ins, so the bundle texture "Color_22" is
                // used.
                Skins.Color("gardener", Bruno, 22);
                Assert.Equal("Color_22", BaseMap(Bruno).name);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ALostModelGivesTheGameLookThenIsRebuilt()
        {
            Skins.Select("gardener", Bruno, true);
            // Object.Destroy takes effect at the end of a frame, so frames must run before the
            // loss can be seen.
            UnityEngine.Object.Destroy(Skins.Replacement(Bruno, "SkinGardener").gameObject);
            Game.Run("frames 2");
            Assert.True(Bruno.villagerMeshRenderer.enabled);
            Assert.Null(Skins.Replacement(Bruno, "SkinGardener"));
            // The rebuild is not immediate: two frames in, the game look is still shown, and the
            // model is back within 30 more.
            Game.Run("frames 30");
            Assert.NotNull(Skins.Replacement(Bruno, "SkinGardener"));
            Assert.False(Bruno.villagerMeshRenderer.enabled);
        }

        [Fact]
        public void CalibrationAndCallbacksActOnTheGardener()
        {
            Vector3 eye = Me.cameraAnchorPoint.localPosition;
            Skins.Select("gardener", Me, true);
            Assert.Equal(new Vector3(0.54f, 0.53f, 0.53f), Skins.Calibration<Func<int, Vector3>>("gardener", 0)(Me.Index));
            Assert.Equal(new Vector3(0f, -0.29f, 0f), Skins.Calibration<Func<int, Vector3>>("gardener", 2)(Me.Index));
            Assert.Equal(new Vector3(0f, 0f, 0.21f), Skins.Calibration<Func<int, Vector3>>("gardener", 4)(Me.Index));
            // Selecting adds the 0.21 camera offset read at slot 4 to the anchor.
            Assert.Equal(eye + new Vector3(0f, 0f, 0.21f), Me.cameraAnchorPoint.localPosition);
            Skins.Visible("gardener", Me, false);
            // Hiding the skin takes its camera offset back off, as well as deactivating the model.
            Assert.Equal(eye, Me.cameraAnchorPoint.localPosition);
            Assert.False(Skins.Replacement(Me, "SkinGardener").gameObject.activeSelf);
            Assert.Same(Skins.Replacement(Me, "SkinGardener").GetComponent<Animator>(), CustomAnimations.Animators()["skin.gardener"](Me));
        }
    }
}
