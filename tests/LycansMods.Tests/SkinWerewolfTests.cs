/*
 * Tests the werewolf skin, whose replacement exists only while a player is in wolf form, unless
 * calibration mode puts it on the local human player. In wolf form the skin copies the wolf's
 * controller, parameters, layer weights and head bone onto its own Animator each frame. The tests
 * also check that an error while one player's skin is handled drops only that player's skin, and
 * that callbacks reach only a skin that is present. Dispose turns calibration mode off, deselects
 * the skin, and sends player 2 back to villager form with the villager role.
 */
using System;
using BepInEx.Logging;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SkinWerewolfTests : IDisposable
    {
        /// <summary>
        /// Replacement objects are named with this tag plus "Replacement_" and the player index.
        /// </summary>
        private const string Tag = "WerewolfAppearanceService:WerewolfBase";
        private static PlayerController Me => Game.Player("1");
        private static PlayerController Bruno => Game.Player("2");
        /// <summary>
        /// Slot 7 takes no player index: calibration mode is switched on or off for the skin as a
        /// whole.
        /// </summary>
        private static void CalibrationMode(bool on) => Skins.Calibration<Action<bool>>("werewolf", 7)(on);

        public SkinWerewolfTests()
        {
            Game.Start();
            Game.Run("state Pregame");
            // The player's own model in view (third person), as the skin calibration shows it.
            Me.ShowThirdPersonModels(true);
        }

        public void Dispose()
        {
            CalibrationMode(false);
            Skins.Select("werewolf", Me, false);
            Skins.Select("werewolf", Bruno, false);
            if (Bruno.IsWolf) Bruno.Rpc_TransformWolf();
            Bruno.Role = PlayerController.PlayerRole.Villager;
            Game.Run("frames 2");
        }

        /// <summary>
        /// Each call flips the form, so two calls return a wolf to villager form; two frames let
        /// the skin react.
        /// </summary>
        private static void ToggleWolfForm(PlayerController p)
        {
            p.Role = PlayerController.PlayerRole.Wolf;
            p.Rpc_TransformWolf();
            Game.Run("frames 2");
        }

        [Fact]
        public void TheChosenWerewolfReplacesTheWolfModelWhileTransformed()
        {
            Assert.Equal(("Loup-garou", true), ((string)Skins.Definition("werewolf")[0], (bool)Skins.Definition("werewolf")[1]));
            Assert.Contains("skin:werewolf", ModRegistry.AllCapabilities());
            Skins.Select("werewolf", Bruno, true);
            Game.Run("frames 1");
            // Selected but still in villager form: no replacement has been built yet.
            Assert.Null(Skins.Replacement(Bruno, Tag));
            ToggleWolfForm(Bruno);
            Assert.False(Bruno.wolfMeshRenderer.enabled);
            Assert.Equal(1.8f, Skins.Replacement(Bruno, Tag).localScale.y, 3);
            // The wolf's Animator drives the skin: its controller, then its parameters, layer weights and head each frame.
            Animator wolf = Bruno.wolfAnimator, skin = Skins.Animator("werewolf", Bruno);
            // The skin's Animator takes the wolf's controller, named "Wolf".
            Assert.Equal("Wolf", skin.runtimeAnimatorController?.name);
            wolf.SetFloat("Speed", 2.5f);
            wolf.SetLayerWeight(0, 0.25f);
            wolf.GetBoneTransform(HumanBodyBones.Head).localRotation = Quaternion.Euler(0f, 40f, 0f);
            Game.Run("frames 1");
            Assert.Equal((2.5f, 0.25f), (skin.GetFloat("Speed"), skin.GetLayerWeight(0)));
            Assert.Equal(40f, skin.GetBoneTransform(HumanBodyBones.Head).localEulerAngles.y, 2);
            // The wolf's head and layer weight are put back, so the later form changes start from
            // the default pose.
            wolf.GetBoneTransform(HumanBodyBones.Head).localRotation = Quaternion.identity;
            wolf.SetLayerWeight(0, 1f);
            // Back in villager form, the replacement is removed and the game's villager mesh
            // shows, with the wolf mesh hidden.
            ToggleWolfForm(Bruno);
            Assert.Null(Skins.Replacement(Bruno, Tag));
            Assert.True(Bruno.villagerMeshRenderer.enabled && !Bruno.wolfMeshRenderer.enabled);
            ToggleWolfForm(Bruno);
            Assert.NotNull(Skins.Replacement(Bruno, Tag));
            // Deselecting while in wolf form removes the model and turns the wolf mesh back on
            // after a frame.
            Skins.Select("werewolf", Bruno, false);
            Game.Run("frames 1");
            Assert.Null(Skins.Replacement(Bruno, Tag));
            Assert.True(Bruno.wolfMeshRenderer.enabled);
        }

        [Fact]
        public void AnErrorForOnePlayerDropsOnlyTheirSkin()
        {
            // Throws when the revert line for player 2 is logged, so leaving wolf form fails
            // partway through for that player only.
            var failing = new Failing("Skin replacement reverted for player " + Bruno.Index);
            // Calibration mode and the local player's selection give a second live skin, to show
            // it outlives player 2's failure.
            CalibrationMode(true);
            Skins.Select("werewolf", Me, true);
            Skins.Select("werewolf", Bruno, true);
            ToggleWolfForm(Bruno);
            int mark = Game.Mark;
            Logger.Listeners.Add(failing);
            try { ToggleWolfForm(Bruno); }
            finally { Logger.Listeners.Remove(failing); }
            // The failure is logged, and player 2's skin is dropped in favour of the base look.
            Assert.True(Game.Logged(mark, "[WerewolfAppearanceService] Joueur " + Bruno.Index + " : échec — apparence de base."));
            Assert.Null(Skins.Animator("werewolf", Bruno));
            Assert.NotNull(Skins.Animator("werewolf", Me));
        }

        [Fact]
        public void CalibrationModeShowsTheSkinOnTheHumanLocalPlayer()
        {
            Skins.Select("werewolf", Me, true);
            Assert.Null(Skins.Replacement(Me, Tag));
            CalibrationMode(true);
            // Calibration mode builds the replacement at once, without wolf form.
            Assert.NotNull(Skins.Replacement(Me, Tag));
            Skins.Calibration<Action<int, Vector3>>("werewolf", 1)(Me.Index, new Vector3(2f, 2f, 2f));
            // Scale (2, 2, 2) is inside the clamp range and reads back unchanged.
            Assert.Equal(new Vector3(2f, 2f, 2f), Skins.Calibration<Func<int, Vector3>>("werewolf", 0)(Me.Index));
            CalibrationMode(false);
            Game.Run("frames 1");
            // Once calibration mode is off, a frame removes the model again.
            Assert.Null(Skins.Replacement(Me, Tag));
            Skins.Calibration<Action<int, Vector3>>("werewolf", 3)(Me.Index, Vector3.one);
            Skins.Calibration<Action<int>>("werewolf", 6)(Me.Index);
            // Setters keep working with no model present: the scale set to one reads back, and the
            // position reads zero.
            Assert.Equal((Vector3.one, Vector3.zero), (Skins.Calibration<Func<int, Vector3>>("werewolf", 0)(Me.Index), Skins.Calibration<Func<int, Vector3>>("werewolf", 2)(Me.Index)));
            Assert.False(Me.wolfMeshRenderer.enabled);
        }

        [Fact]
        public void CallbacksGoToTheActiveSkinOnly()
        {
            Skins.Select("werewolf", Me, true);
            // Before any replacement exists there is no Animator to return.
            Assert.Null(Skins.Animator("werewolf", Me));
            // These visibility and colour calls meet no skin, so they leave nothing for the model
            // built next.
            Skins.Visible("werewolf", Me, false);
            Skins.Color("werewolf", Me, 2);
            CalibrationMode(true);
            Transform skin = Skins.Replacement(Me, Tag);
            // The model calibration mode builds is active, so the earlier hide was not remembered.
            Assert.True(skin.gameObject.activeSelf);
            Skins.Visible("werewolf", Me, false);
            Assert.False(skin.gameObject.activeSelf);
            Assert.Same(skin.GetComponent<Animator>(), CustomAnimations.Animators()["skin.werewolf"](Me));
        }

        /// <summary>A log listener that fails on one line, as an error inside the skin's work would.</summary>
        private sealed class Failing : ILogListener
        {
            private readonly string _text;
            public Failing(string text) { _text = text; }
            public void LogEvent(object sender, LogEventArgs e)
            {
                // Matches a substring of the log line, so prefixes such as the "[SkinWitch]" tag
                // do not stop the match.
                if (e.Data.ToString().Contains(_text)) throw new InvalidOperationException("échec");
            }
        }
    }
}
