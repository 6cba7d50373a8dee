/*
 * Tests the silence totem item: how it enters the pool, how using it places a totem, how long the
 * totem lasts, how it mutes voices and sounds, how it is removed, and the AppDomain query other
 * mods call. Placed totems are found by scanning for objects named "SilenceTotemPlaced". Admin()
 * places one from the F10 window and closes it again. _count gives each spawned item a unique
 * name, so "interact 1" picks up the right one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using Totem = LycansMod.SilenceTotemItem.Plugin;

namespace LycansMods.Tests
{
    public class SilenceTotemTests
    {
        private static int _count;

        public SilenceTotemTests() => Game.Start();

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Totem.Guid, "Général", key);

        private static List<GameObject> Totems() => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "SilenceTotemPlaced").Select(t => t.gameObject).ToList();

        private static void Admin() => Game.Run("key F10", "click Poser un totem de silence", "key F10");

        [Fact]
        public void ActiveBringsTheTotemIntoThePoolWithItsModelIcon()
        {
            Assert.True(Game.Logged(0, "Lycans Silence Totem Item 1.0.2 chargé (actif=False)."));
            Assert.Equal("Silence totem", CustomItems.NameOf("SilenceTotemItem"));
            Assert.Equal(128, CustomItems.IconOf("SilenceTotemItem").texture.width); // the model's render, not the 64 px disc
            // The totem is in the pool only while Active is on; the finally turns it back off.
            Assert.False(Game.Pooled("SilenceTotemItem"));
            Setting<bool>("Active").Value = true;
            try { Assert.True(Game.Pooled("SilenceTotemItem")); }
            finally { Setting<bool>("Active").Value = false; }
        }

        [Fact]
        public void UsingItPlacesASpinningTotemAheadForItsTime()
        {
            Setting<int>("DureeSecondes").Value = 1; // read as 5 s
            try
            {
                Game.Round();
                PlayerController alice = Game.Player("1");
                // The starting item is destroyed first so the totem can go into Alice's hand.
                alice.Item?.DestroyItem(); // the Chef's ladle
                Item item = CustomItems.Spawn("SilenceTotemItem", alice.transform.position + Vector3.forward, Quaternion.identity);
                item.name = "Totem " + ++_count;
                Game.Run("interact 1 " + item.name);
                Assert.Same(item, alice.Item);
                // The expected spot is 0.7 m ahead of Alice, taken before use. Only x and z are
                // compared later.
                Vector3 ahead = alice.transform.position + alice.transform.forward * 0.7f;
                // Pressing Q during a meeting must not use the item; back in Play, the same key
                // consumes it.
                Game.Run("state Meeting", "key Q", "frames 1");
                Assert.Same(item, alice.Item); // only in the play state
                Game.Run("state Play", "key Q", "frames 1");
                Assert.Null(alice.Item);
                GameObject totem = Totems().Single();
                Assert.Equal((ahead.x, ahead.z), (totem.transform.position.x, totem.transform.position.z));
                Transform crystal = totem.GetComponentsInChildren<Renderer>().Last().transform;
                Quaternion turn = crystal.rotation;
                float glow = totem.GetComponentInChildren<Light>().intensity;
                // Over five frames the last renderer, the crystal, must turn and the light must
                // change intensity.
                Game.Run("frames 5");
                Assert.NotEqual(turn, crystal.rotation);
                Assert.NotEqual(glow, totem.GetComponentInChildren<Light>().intensity);
                // At 50 frames a second, 5 s is 250 frames. The totem is still there after 226
                // frames and gone after 266.
                Game.Run("frames 220");
                Assert.Single(Totems());
                Game.Run("frames 40");
                Assert.Empty(Totems());
            }
            finally { Setting<int>("DureeSecondes").Value = 30; }
        }

        [Fact]
        public void VoicesAndSoundsInsideTheZoneAreSilenced()
        {
            Game.Round();
            PlayerController alice = Game.Player("1"), bruno = Game.Player("2");
            Admin();
            AudioSource voice = bruno.GetComponentInChildren<VoiceSpeaker>().GetComponent<AudioSource>();
            Vector3 zone = Totems().Single().transform.position, far = zone + new Vector3(30f, 0f, 0f);
            // Muted places Bruno as the speaker and Alice as the listener and restores the voice
            // volume to 1. After one frame, it reports whether the volume was driven to 0.
            bool Muted(Vector3 speaker, Vector3 listener)
            {
                (bruno.transform.position, alice.transform.position, voice.volume) = (speaker, listener, 1f);
                Game.Run("frames 1");
                return voice.volume == 0f;
            }
            // With both players far away, nothing is muted. The voice is muted when either the
            // speaker or the listener is in the zone.
            Assert.Equal((false, true, true), (Muted(far, far + Vector3.right), Muted(zone, far), Muted(far, zone)));

            Func<int> heard = () => UnityEngine.Object.FindObjectsOfType<AudioSource>().Count(s => s.name == "TRAP_TRIGGER");
            int before = heard();
            bruno.transform.position = zone + Vector3.right; // Alice is in the zone too
            // Inside the zone, PlayPosition returns null and PlayAndFollow creates nothing.
            // Outside, each call adds one TRAP_TRIGGER source, giving before + 2.
            Assert.Null(AudioManager.PlayPosition("TRAP_TRIGGER", zone, AudioManager.MixerTarget.SFX, 10f, 1f));
            AudioManager.PlayAndFollow("TRAP_TRIGGER", bruno.transform, AudioManager.MixerTarget.SFX, 10f, 1f);
            Assert.Equal(before, heard());
            bruno.transform.position = far;
            Assert.NotNull(AudioManager.PlayPosition("TRAP_TRIGGER", far, AudioManager.MixerTarget.SFX, 10f, 1f));
            AudioManager.PlayAndFollow("TRAP_TRIGGER", bruno.transform, AudioManager.MixerTarget.SFX, 10f, 1f);
            Assert.Equal(before + 2, heard());
        }

        [Fact]
        public void AnyoneAimingAtATotemRemovesItAndThoseBesideIt()
        {
            Game.Round();
            Admin();
            Admin();
            GameObject totem = Totems().First();
            PlayerController alice = Game.Player("1");
            // At 3 m the remove prompt must not appear, but at 2 m it does.
            alice.UpdateRayCast(totem, 3f);
            Assert.NotEqual("SILENCE_UI_REMOVE", GameManager.Instance.gameUI.Interaction);
            alice.UpdateRayCast(totem, 2f);
            Assert.Equal("SILENCE_UI_REMOVE", GameManager.Instance.gameUI.Interaction);
            Assert.Equal("Remove the silence totem", Translations.Get("SILENCE_UI_REMOVE"));
            // Two totems were placed at the same spot, and one interaction must remove both.
            Game.Run("interact 1 SilenceTotemPlaced", "frames 1");
            Assert.Empty(Totems());
        }

        [Fact]
        public void OtherModsAskIfAPointIsSilentAndANewGameClearsTheTotems()
        {
            Game.Round();
            Admin();
            var silent = (Func<Vector3, bool>)AppDomain.CurrentDomain.GetData("lycans.sound.silence");
            Vector3 at = Totems().Single().transform.position;
            // A point 7 m from the totem counts as silent and one at 9 m does not. Once Pregame
            // clears the totems, even the totem's own spot is no longer silent.
            Assert.Equal((true, false), (silent(at + Vector3.right * 7f), silent(at + Vector3.right * 9f)));
            Game.Run("state Pregame", "frames 1");
            Assert.Empty(Totems());
            Assert.False(silent(at));
        }
    }
}
