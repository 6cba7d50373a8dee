/*
 * Tests the dead voice mod by reading the recorder's interest group and the set of joined listen
 * channels; in these tests, channel 2 carries the living and 1 the dead. Each test changes the
 * game state, kills the local player, presses J or swaps the voice connection through game
 * commands, and then checks the channels. Other mods reach the same toggle through AppDomain
 * slots.
 */
using System;
using System.Linq;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class DeadVoiceTests
    {
        public DeadVoiceTests() => Game.Start();

        private static VoiceManager Voices => GameManager.VoiceManager;
        /// <summary>
        /// The group the local microphone currently sends to.
        /// </summary>
        private static byte Sends => Voices.Rec.InterestGroup;
        private static bool Hears(byte group) => Voices.ListenChannels.Contains(group);

        [Fact]
        public void TheLivingTalkOnTheirChannelOnlyInAGame()
        {
            Game.Round();
            Assert.True(Sends == 2 && Hears(2));
            Game.Run("state Pregame");
            // Outside a round the player sends to group 0 and listens to neither channel.
            Assert.True(Sends == 0 && !Hears(2) && !Hears(1));
            Game.Run("kill 1");                                   // dead on the game's dead channel
            // Even outside a round, death moves the sender to group 1.
            Assert.Equal(1, Sends);
        }

        [Fact]
        public void DyingCutsTheLivingUnlessInactive()
        {
            Game.Round();
            Game.Run("kill 1");
            // While the mod is active, death moves the sender to 1 and drops the living's channel
            // 2; with the mod inactive, channel 2 stays joined.
            Assert.True(Sends == 1 && Hears(1) && !Hears(2));

            var active = Game.Config<bool>("lycans.deadvoice", "Général", "Active");
            active.Value = false;
            try
            {
                Game.Round();
                Game.Run("kill 1");
                Assert.True(Sends == 1 && Hears(1) && Hears(2));
            }
            finally { active.Value = true; }
        }

        [Fact]
        public void TheDeadTurnTheLivingBackOnWithJButNotUnderAPanel()
        {
            Game.Round();
            // J after death turns the living's channel back on.
            Game.Run("kill 1", "key J");
            Assert.True(Hears(2));
            // While a panel holds the cursor, J is ignored. Channel 2 therefore stays on until J
            // is pressed again after the release, which turns it off.
            CursorControl.Request();
            Game.Run("key J");
            CursorControl.Release();
            Assert.True(Hears(2));
            Game.Run("key J");
            Assert.False(Hears(2));
        }

        [Fact]
        public void TheDeadSeeTheirVoiceCard()
        {
            Game.Round();
            Game.Run("kill 1", "frames 1");
            // The card sits under the ability HUD at BottomLeft/Ability V.
            GameObject card = GameObject.Find("LycansAbilityHud").transform.Find("BottomLeft/Ability V").gameObject;
            var texts = card.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text).ToList();
            Assert.True(card.activeSelf);
            Assert.Contains(Translations.Text("Voix des vivants", "Voices of the living"), texts);
            // The card shows the toggle state followed by its key, and the text changes after J
            // and one frame.
            Assert.Contains(Translations.Text("Coupées", "Off") + " · J", texts);
            Game.Run("key J", "frames 1");
            Assert.Contains(Translations.Text("Activées", "On") + " · J", card.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text));
        }

        [Fact]
        public void ANewVoiceClientIsJoinedAgainFromScratch()
        {
            Game.Round();
            // Clearing the channel alone is not undone within a frame; joining again waits for a
            // new voice connection that reports it is in a room.
            Voices.ClearListenChannel(2);                         // a reconnect drops every group
            Game.Run("frames 1");
            Assert.False(Hears(2));
            var old = Voices.VoiceConn;
            Voices.VoiceConn = Voices.gameObject.AddComponent<Photon.Voice.Unity.VoiceConnection>();
            Voices.VoiceConn.Client.InRoom = true;
            try
            {
                Game.Run("frames 1");
                Assert.True(Hears(2));
            }
            finally { UnityEngine.Object.Destroy(Voices.VoiceConn); Voices.VoiceConn = old; Game.Run("frames 1"); }
        }

        [Fact]
        public void TheGamesDeadChannelIsKeptThenLeftWithIt()
        {
            Game.Run("state Pregame");
            // Joined by hand so the test can check that the mod keeps this group after death and
            // drops it when the round ends.
            Voices.JoinListenChannel(1);                          // the game's own dead channel group
            Game.Run("kill 1");                                   // the game puts him on its dead channel
            Assert.True(Hears(1));
            Game.Run("state Pregame");                            // and takes him off it
            Assert.False(Hears(1));
        }

        [Fact]
        public void OtherModsReadAndFlipTheSameChoice()
        {
            // Other mods read the choice through a getter, flip it through an action, and read the
            // key name, all stored in AppDomain slots.
            var hearing = (Func<bool>)AppDomain.CurrentDomain.GetData("lycans.dead.voice.hearing");
            bool before = hearing();
            ((Action)AppDomain.CurrentDomain.GetData("lycans.dead.voice.toggle"))();
            Assert.NotEqual(before, hearing());
            Assert.Equal("J", ((Func<string>)AppDomain.CurrentDomain.GetData("lycans.dead.voice.key"))());
        }
    }
}
