/*
 * Holds the Skins helper that the skin tests call through, and the witch skin tests. Skins reads
 * the entries that skin plug-ins register with PlayerSkins, an object array per skin key and a
 * calibration slot array, and casts each slot to its callback type. It also finds a player's
 * replacement by name and opens a shipped model bundle. The witch tests cover the swap with the
 * villager and back, retries when a bundle, renderer or mesh is missing, keeping the model on its
 * player while bridging the villager animator, clamped calibration, and the visibility, animator
 * and colour callbacks.
 */
using System;
using System.IO;
using System.Linq;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace LycansMods.Tests
{
    /// <summary>What a skin picker and the calibration tool call on a skin (PlayerSkins), for the skin plug-ins' tests.</summary>
    internal static class Skins
    {
        /// <summary>
        /// Definition slots: 0 display name, 1 flag, 2 select, 3 visibility, 4 colour and 5
        /// animator getter, each taking the player index.
        /// </summary>
        public static object[] Definition(string key) => PlayerSkins.Definitions()[key];
        public static void Select(string key, PlayerController p, bool on) => ((Action<int, bool>)Definition(key)[2])(p.Index, on);
        public static void Visible(string key, PlayerController p, bool on) => ((Action<int, bool>)Definition(key)[3])(p.Index, on);
        public static void Color(string key, PlayerController p, int color) => ((Action<int, int>)Definition(key)[4])(p.Index, color);
        public static Animator Animator(string key, PlayerController p) => ((Func<int, Animator>)Definition(key)[5])(p.Index);
        /// <summary>Calibration slots: 0/1 scale, 2/3 position, 4/5 camera (get/set), 6 toggle original, 7 calibration mode.</summary>
        public static T Calibration<T>(string key, int slot) => (T)PlayerSkins.Calibrations()[key][slot];
        /// <summary>
        /// Inactive children are searched too, so a hidden replacement is still found; null is
        /// returned when none exists.
        /// </summary>
        public static Transform Replacement(PlayerController p, string tag) =>
            p.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == tag + "Replacement_" + p.Index);

        /// <summary>The model of a bundle shipped beside the plug-ins (opened here if no mod has opened it yet).</summary>
        public static GameObject Model(string relative)
        {
            // Loaded bundles are matched by file name without extension, "witchprefab" for the
            // witch, so a bundle another mod has opened is reused instead of loaded twice.
            string name = Path.GetFileNameWithoutExtension(relative);
            AssetBundle bundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => b.name == name)
                ?? AssetBundle.LoadFromFile(ModFiles.Resolve(relative));
            // Returns the bundle's first GameObject, the shared prefab, so changes to it reach
            // every replacement built from it later.
            return bundle.LoadAllAssets<GameObject>()[0];
        }
    }

    public class SkinWitchTests : IDisposable
    {
        private const string Bundle = "Assets/prefabs/witchprefab.model";
        private static PlayerController Me => Game.Player("1");
        private static PlayerController Bruno => Game.Player("2");

        public SkinWitchTests()
        {
            Game.Start();
            Game.Run("state Pregame");
            // The player's own model in view (third person), as the skin calibration shows it.
            Me.ShowThirdPersonModels(true);
        }

        public void Dispose()
        {
            Skins.Select("witch", Me, false);
            Skins.Select("witch", Bruno, false);
            Game.Run("frames 1");
        }

        [Fact]
        public void LoadRegistersTheWitchSkin()
        {
            Assert.Equal(("Sorcière", false), ((string)Skins.Definition("witch")[0], (bool)Skins.Definition("witch")[1]));
            Assert.True(PlayerSkins.Calibrations().ContainsKey("witch"));
            Assert.Contains("skin:witch", ModRegistry.AllCapabilities());
            Assert.True(Game.Logged(0, "Lycans Skin Sorcière 1.0.5 chargé."));
        }

        [Fact]
        public void SelectPutsTheWitchModelInPlaceOfTheVillagerAndBack()
        {
            GameObject model = Skins.Model(Bundle);
            // The collider and red colour are put on the prefab before selecting, to see what the
            // skin copies.
            model.AddComponent<BoxCollider>();
            model.GetComponent<Renderer>().sharedMaterial.color = UnityEngine.Color.red;
            int mark = Game.Mark;
            Skins.Select("witch", Bruno, true);
            // Destroying assets is allowed here because the collider sits on the bundle's prefab;
            // the replacement copy keeps none of its own.
            UnityEngine.Object.DestroyImmediate(model.GetComponent<BoxCollider>(), true);
            Game.Run("frames 1");
            Transform witch = Skins.Replacement(Bruno, "SkinWitch");
            Assert.Same(Bruno.transform, witch.parent);
            Assert.False(Bruno.villagerMeshRenderer.enabled);
            // While the villager is replaced, its shadows are off; deselecting turns them back on.
            Assert.Equal(ShadowCastingMode.Off, Bruno.villagerMeshRenderer.shadowCastingMode);
            Assert.Empty(witch.GetComponentsInChildren<Collider>(true));
            Material material = witch.GetComponent<Renderer>().sharedMaterial;
            // The copy keeps the prefab's red colour, on the Universal Render Pipeline Lit shader.
            Assert.Equal(("Universal Render Pipeline/Lit", UnityEngine.Color.red), (material.shader.name, material.GetColor("_BaseColor")));
            // 1.8 m villager, 1 m model: × 1.8 × 0.82 × calibration; its feet on the ground, then lowered 1 m.
            Assert.Equal(1.8f * 0.82f * 1.35f, witch.localScale.y, 3);
            Assert.Equal(1.8f * 0.82f * 1.33f, witch.localScale.x, 3);
            Assert.Equal(-1f, witch.localPosition.y, 3);
            Assert.True(Game.Logged(mark, "[SkinWitch] Skin replacement applied for player " + Bruno.Index));

            Skins.Select("witch", Bruno, false);
            Game.Run("frames 1");
            Assert.Null(Skins.Replacement(Bruno, "SkinWitch"));
            Assert.True(Bruno.villagerMeshRenderer.enabled);
            Assert.Equal(ShadowCastingMode.On, Bruno.villagerMeshRenderer.shadowCastingMode);
            Assert.True(Game.Logged(mark, "[SkinWitch] Skin replacement reverted for player " + Bruno.Index));
            // The prefab is shared across tests, so its colour is set to white here.
            model.GetComponent<Renderer>().sharedMaterial.color = UnityEngine.Color.white;
        }

        [Fact]
        public void MissingBundleOrRendererKeepsTheGameLookAndIsRetried()
        {
            string path = ModFiles.Resolve(Bundle);
            // Every open copy of the bundle is closed first, so moving the file away really leaves
            // it unavailable.
            foreach (AssetBundle open in AssetBundle.GetAllLoadedAssetBundles().Where(b => b.name == "witchprefab").ToList())
                UnityEngine.Object.DestroyImmediate(open, true);
            // The file gets its name back in finally, even when an assertion fails.
            File.Move(path, path + ".off");
            int mark = Game.Mark;
            try
            {
                Skins.Select("witch", Bruno, true);
                Assert.True(Game.Logged(mark, "[Skins] Fichier introuvable : " + Bundle));
                Assert.True(Bruno.villagerMeshRenderer.enabled);
                Skins.Select("witch", Bruno, false);
            }
            finally { File.Move(path + ".off", path); }

            // Another mod opened the bundle first: its copy is reused.
            GameObject model = Skins.Model(Bundle);
            SkinnedMeshRenderer villager = Bruno.villagerMeshRenderer;
            // With no villager renderer to replace, no model is built; once it is back, a retry
            // within 30 frames builds it.
            Bruno.villagerMeshRenderer = null;
            Skins.Select("witch", Bruno, true);
            Assert.Null(Skins.Replacement(Bruno, "SkinWitch"));
            Bruno.villagerMeshRenderer = villager;
            Game.Run("frames 30");
            Assert.NotNull(Skins.Replacement(Bruno, "SkinWitch"));
            // Only one copy of the bundle is loaded, so the test's own copy was reused.
            Assert.Single(AssetBundle.GetAllLoadedAssetBundles(), b => b.name == "witchprefab");
            Skins.Select("witch", Bruno, false);

            // A model that draws nothing: the game look, and no new try for 10 s.
            Mesh mesh = model.GetComponent<MeshFilter>().sharedMesh;
            model.GetComponent<MeshFilter>().sharedMesh = null;
            Skins.Select("witch", Bruno, true);
            // The mesh is back right after Select, so only the 10 s wait keeps the model away
            // through the next 450 frames.
            model.GetComponent<MeshFilter>().sharedMesh = mesh;
            Game.Run("frames 1");
            Assert.True(Game.Logged(mark, "[SkinWitch] Skin sans mesh ni matériau affichable pour le joueur " + Bruno.Index));
            Assert.True(Bruno.villagerMeshRenderer.enabled);
            Game.Run("frames 450");
            Assert.Null(Skins.Replacement(Bruno, "SkinWitch"));
            // Retries run every 0.5 s from where the last pass fell: the first one after 10 s comes within 0.5 s.
            Game.Run("frames 100");
            Assert.NotNull(Skins.Replacement(Bruno, "SkinWitch"));
        }

        [Fact]
        public void EachFrameKeepsTheSkinOnItsPlayerAndBridgesTheAnimator()
        {
            Animator source = Bruno.villagerAnimator;
            Transform head = source.GetBoneTransform(HumanBodyBones.Head);
            try
            {
                Skins.Select("witch", Bruno, true);
                Transform witch = Skins.Replacement(Bruno, "SkinWitch");
                Vector3 pose = witch.localPosition;
                // The model is detached and moved, and the villager shown, so one frame must undo
                // all three.
                witch.SetParent(null, true);
                witch.localPosition = Vector3.one * 9f;
                Bruno.villagerMeshRenderer.enabled = true;
                source.SetFloat("Speed", 2.5f);
                source.SetLayerWeight(0, 0.25f);
                head.localRotation = Quaternion.Euler(0f, 40f, 0f);
                Game.Run("frames 1");
                Assert.Same(Bruno.transform, witch.parent);
                Assert.Equal(pose, witch.localPosition);
                Assert.False(Bruno.villagerMeshRenderer.enabled);
                Animator skin = Skins.Animator("witch", Bruno);
                // The skin's Animator shares the villager's controller, and gets its parameters,
                // layer weights and head rotation copied each frame.
                Assert.Same(source.runtimeAnimatorController, skin.runtimeAnimatorController);
                Assert.Equal((2.5f, 0.25f), (skin.GetFloat("Speed"), skin.GetLayerWeight(0)));
                Assert.Equal(40f, skin.GetBoneTransform(HumanBodyBones.Head).localEulerAngles.y, 2);
            }
            finally
            {
                Skins.Select("witch", Bruno, false);
                // The villager animator's head and layer weight are put back after the test.
                head.localRotation = Quaternion.identity;
                source.SetLayerWeight(0, 1f);
            }
        }

        [Fact]
        public void CalibrationScalesMovesAndShiftsTheCamera()
        {
            Vector3 eye = Me.cameraAnchorPoint.localPosition;
            Skins.Select("witch", Me, true);
            Transform witch = Skins.Replacement(Me, "SkinWitch");
            Assert.Equal(eye + new Vector3(0f, 0f, 0.26f), Me.cameraAnchorPoint.localPosition);
            Assert.Equal(new Vector3(1.33f, 1.35f, 1.35f), Skins.Calibration<Func<int, Vector3>>("witch", 0)(Me.Index));
            Skins.Calibration<Action<int, Vector3>>("witch", 1)(Me.Index, new Vector3(5f, 0.01f, 2f));
            // The scale setter clamps: x 5 becomes 3 and y 0.01 becomes 0.1, while z 2 is kept.
            Assert.Equal(new Vector3(3f, 0.1f, 2f), Skins.Calibration<Func<int, Vector3>>("witch", 0)(Me.Index));
            // New scale applies at once: 1.8 × 0.82 × 3 is about 4.428.
            Assert.Equal(1.8f * 0.82f * 3f, witch.localScale.x, 3);
            Skins.Calibration<Action<int, Vector3>>("witch", 3)(Me.Index, new Vector3(0f, 0.5f, 0f));
            Assert.Equal(0.5f, witch.localPosition.y, 3);
            Skins.Calibration<Action<int, Vector3>>("witch", 5)(Me.Index, new Vector3(0f, 0f, 7f));
            // The camera setter does not move the anchor at once; the next frame applies it, with
            // z 7 clamped to 2.
            Assert.Equal(eye + new Vector3(0f, 0f, 0.26f), Me.cameraAnchorPoint.localPosition);
            Game.Run("frames 1");
            Assert.Equal(eye + new Vector3(0f, 0f, 2f), Me.cameraAnchorPoint.localPosition);
            // Slot 6 shows the original villager mesh at once.
            Skins.Calibration<Action<int>>("witch", 6)(Me.Index);
            Assert.True(Me.villagerMeshRenderer.enabled);
            Skins.Select("witch", Me, false);
            Assert.Equal(eye, Me.cameraAnchorPoint.localPosition);
        }

        [Fact]
        public void VisibilityAnimatorAndColourCallbacks()
        {
            Vector3 eye = Me.cameraAnchorPoint.localPosition;
            Skins.Select("witch", Me, true);
            Transform witch = Skins.Replacement(Me, "SkinWitch");
            Skins.Visible("witch", Me, false);
            // Hiding twice takes the camera offset off only once, so the anchor is back at its
            // start and not 0.26 below it.
            Skins.Visible("witch", Me, false);
            Assert.False(witch.gameObject.activeSelf);
            Assert.Equal(eye, Me.cameraAnchorPoint.localPosition);
            Skins.Visible("witch", Me, true);
            Assert.Equal(eye + new Vector3(0f, 0f, 0.26f), Me.cameraAnchorPoint.localPosition);
            Assert.Same(witch.GetComponent<Animator>(), Skins.Animator("witch", Me));
            Assert.Same(witch.GetComponent<Animator>(), CustomAnimations.Animators()["skin.witch"](Me));
            Texture texture = witch.GetComponent<Renderer>().sharedMaterial.mainTexture;
            Skins.Color("witch", Me, 3);
            // The colour callback leaves the witch's texture as it was.
            Assert.Same(texture, witch.GetComponent<Renderer>().sharedMaterial.mainTexture);
        }
    }
}
