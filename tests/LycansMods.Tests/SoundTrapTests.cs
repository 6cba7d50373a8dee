/*
 * Tests the sound trap item. A player picks it up and uses it to open a window. There the player
 * chooses sounds, previews them, and places the trap ahead of themselves or closes without placing
 * it. The placed trap glows, arms after a delay, plays only the chosen sounds within its range
 * until its time runs out, and can be removed by anyone who aims at it. The helpers start a round,
 * spawn and use a trap, or place one through the F10 admin panel. Placed traps are found by the
 * object name "SoundTrapPlaced".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LycansMods.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using SoundTrap = LycansMod.SoundTrapItem.Plugin;

namespace LycansMods.Tests
{
    public class SoundTrapTests
    {
        /// <summary>
        /// A static counter that gives each spawned trap a unique name, so "interact 1
        /// &lt;name&gt;" targets only that trap. It is static so it survives the new class instance
        /// xUnit creates for each test.
        /// </summary>
        private static int _count;

        public SoundTrapTests() => Game.Start();

        /// <summary>
        /// The section defaults to "Général". The optional argument allows other sections.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string key, string section = "Général") => Game.Config<T>(SoundTrap.Guid, section, key);

        private static List<GameObject> Traps() => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "SoundTrapPlaced").Select(t => t.gameObject).ToList();

        /// <summary>
        /// Sounds are AudioSources under the AudioManager named after their clip. The tests count
        /// them or match them to the trap's position.
        /// </summary>
        private static IEnumerable<AudioSource> Sounds(string clip) => AudioManager.Instance.GetComponentsInChildren<AudioSource>().Where(s => s.name == clip);

        /// <summary>A fresh round; a sound trap appears beside the local player, who takes it and uses it.</summary>
        private static Canvas Open()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            alice.Item?.DestroyItem(); // the Chef's ladle
            Item trap = CustomItems.Spawn("SoundTrapItem", alice.transform.position + Vector3.forward, Quaternion.identity);
            // The prefix followed by the counter, for example "Piège sonore 3", keeps the name
            // unique across all tests in the run.
            trap.name = "Piège sonore " + ++_count;
            Game.Run("interact 1 " + trap.name, "key Q", "frames 1");
            // The result is null if the window was never created, for example when the item was
            // not used.
            return GameObject.Find("LycansSoundTrapWindow")?.GetComponent<Canvas>();
        }

        /// <summary>
        /// F10 opens the admin panel, the click places a trap, and F10 again closes the panel.
        /// </summary>
        private static void Admin() => Game.Run("key F10", "click Poser un piège sonore", "key F10");

        [Fact]
        public void ActiveBringsTheTrapIntoThePoolWithItsModelIcon()
        {
            // Mark 0 searches the log from the start. At load the mod must report that it is
            // inactive.
            Assert.True(Game.Logged(0, "Lycans Sound Trap Item 1.0.6 chargé (actif=False)."));
            Assert.Contains("item:sound-trap", ModRegistry.AllCapabilities());
            Assert.Equal("Sound trap", CustomItems.NameOf("SoundTrapItem"));
            Assert.Equal(128, CustomItems.IconOf("SoundTrapItem").texture.width); // the model's render, not the 64 px disc
            // The item is in the spawn pool only while Active is on. The finally turns it off
            // again for the other tests.
            Assert.False(Game.Pooled("SoundTrapItem"));
            Setting<bool>("Active").Value = true;
            try { Assert.True(Game.Pooled("SoundTrapItem")); }
            finally { Setting<bool>("Active").Value = false; }
        }

        [Fact]
        public void UsingItOpensTheWindowWhereSoundsAreChosenAndHeard()
        {
            Canvas window = Open();
            Assert.True(window.gameObject.activeSelf && CursorControl.AnyPanelOpen);
            TextMeshProUGUI[] texts = window.GetComponentsInChildren<TextMeshProUGUI>(true);
            Assert.Contains(texts, t => t.text == "Arms after 3 s · plays for 30 s · range 35 m");
            // Footsteps comes already ticked (✓), and the other three sounds are offered unticked.
            Assert.Empty(new[] { "✓ Footsteps", "Wolf transformation", "Hunter's shot", "Trap going off" }.Except(HostClicks.Labels()));
            Button place = window.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TextMeshProUGUI>().text == "Place the trap");
            TextMeshProUGUI hint = texts.Single(t => t.text == "Pick at least one sound.");
            Assert.False(hint.gameObject.activeSelf);
            // Clicking the ticked Footsteps leaves no sound chosen. This shows the hint and
            // disables the place button.
            Game.Run("click ✓ Footsteps");
            Assert.True(hint.gameObject.activeSelf);
            Assert.False(place.interactable);
            int before = Sounds("FOOTSTEP_STONE_1").Count();
            Game.Run("click ▶");
            // "▶" previews the sound by creating one more FOOTSTEP_STONE_1 source.
            Assert.Equal(before + 1, Sounds("FOOTSTEP_STONE_1").Count());
            Game.Run("key Escape");
        }

        [Fact]
        public void EnterPlacesTheTrapAheadAndEscapeOrDeathCloseWithNothing()
        {
            // Four ways of closing must all leave no trap: Escape, the Cancel button, the player's
            // death, and a meeting.
            Canvas window = Open();
            Game.Run("key Escape");
            Assert.False(window.gameObject.activeSelf || CursorControl.AnyPanelOpen);
            Open();
            Game.Run("click Cancel (Esc)");
            Open();
            Game.Run("kill 1");
            Open();
            Game.Run("state Meeting");
            Assert.Empty(Traps());
            Assert.False(window.gameObject.activeSelf || CursorControl.AnyPanelOpen);

            Open();
            PlayerController alice = Game.Player("1");
            // The trap goes 0.7 m in front of the player. Only x and z are compared, since its
            // height is set separately.
            Vector3 ahead = alice.transform.position + alice.transform.forward * 0.7f;
            int mark = Game.Mark;
            Game.Run("key Return", "frames 1");
            Assert.False(window.gameObject.activeSelf || CursorControl.AnyPanelOpen);
            Assert.Equal((ahead.x, ahead.z), (Traps().Single().transform.position.x, Traps().Single().transform.position.z));
            // Footsteps is the only sound picked, so the log reports sons=1 and the default 3 s
            // arming delay.
            Assert.True(Game.Logged(mark, "[SoundTrap] Piège posé à " + Traps().Single().transform.position + " ; armement dans 3 s ; sons=1."));
        }

        [Fact]
        public void APlacedTrapGlowsCanBeAimedAndShowsItsZoneWhenAsked()
        {
            Game.Round();
            Setting<bool>("AfficherZone").Value = true;
            // AlphaZone is a percentage, so 50 must become a material alpha of 0.5.
            Setting<float>("AlphaZone").Value = 50f;
            try
            {
                Admin();
                GameObject trap = Traps().Single();
                Light glow = trap.GetComponentInChildren<Light>();
                Assert.Equal((1f, 0.55f, 0.15f, 2.2f), (glow.color.r, glow.color.g, glow.color.b, glow.range));
                // The trap has a small trigger sphere of radius 0.35 on layer 6. This sphere is
                // what a player's aim ray hits.
                Assert.Equal((true, 0.35f, 6), (trap.GetComponent<SphereCollider>().isTrigger, trap.GetComponent<SphereCollider>().radius, trap.layer));
                GameObject zone = GameObject.Find("SoundTrapInfluenceZone");
                // A scale of 70 is the diameter of the default 35 m range.
                Assert.Equal((Vector3.one * 70f, 0.5f), (zone.transform.localScale, zone.GetComponent<Renderer>().sharedMaterial.color.a));
                // Turning the setting off must hide the zone within one frame.
                Setting<bool>("AfficherZone").Value = false;
                Game.Run("frames 1");
                Assert.False(zone.activeSelf);
            }
            finally { Setting<bool>("AfficherZone").Value = false; Setting<float>("AlphaZone").Value = 12f; }
        }

        [Fact]
        public void AnArmedTrapPlaysOnlyItsChosenSoundsUntilItsTimeIsUp()
        {
            Setting<int>("DelaiActivationSecondes").Value = 1;
            // The delay of 1 s is set short so the trap arms within the frames run below.
            Setting<int>("DureeSecondes").Value = 1; // read as 5 s, the panel's least
            try
            {
                Open();
                // The first click unticks Footsteps, so Hunter's shot is the only sound left.
                Game.Run("click ✓ Footsteps", "click Hunter's shot", "key Return", "frames 45");
                Vector3 at = Traps().Single().transform.position;
                // 45 frames after placing, the trap is not yet armed and no shot plays at its
                // position. After 10 more frames it is.
                Assert.DoesNotContain(Sounds("GUNSHOT"), s => s.transform.position == at);
                Game.Run("frames 10");
                AudioSource shot = Sounds("GUNSHOT").Single(s => s.transform.position == at);
                Assert.Equal(35f, shot.maxDistance);
                Assert.DoesNotContain(Sounds("FOOTSTEP_STONE_1"), s => s.transform.position == at);
                // The trap also publishes its noise to other mods. It adds an entry with its
                // position and radius to the list held in the shared AppDomain slot.
                var noises = (ArrayList)AppDomain.CurrentDomain.GetData("lycans.sound.noises");
                Assert.Contains(noises.Cast<Hashtable>(), n => (Vector3)n["at"] == at && (float)n["radius"] == 35f);
                // This must be enough time for the 5 s duration to expire and the trap to be
                // removed.
                Game.Run("frames 250");
                Assert.Empty(Traps());
            }
            finally { Setting<int>("DelaiActivationSecondes").Value = 3; Setting<int>("DureeSecondes").Value = 30; }
        }

        [Fact]
        public void AnyoneAimingAtATrapRemovesItAndThoseBesideIt()
        {
            Game.Round();
            Admin();
            // Two admin traps are placed at the same spot, so removing one must also remove the
            // other.
            Admin();
            GameObject trap = Traps().First();
            PlayerController alice = Game.Player("1");
            // An aim distance of 3 m is too far to get the remove prompt, while 2 m is close
            // enough.
            alice.UpdateRayCast(trap, 3f);
            Assert.NotEqual("SOUNDTRAP_UI_REMOVE", GameManager.Instance.gameUI.Interaction);
            alice.UpdateRayCast(trap, 2f);
            Assert.Equal("SOUNDTRAP_UI_REMOVE", GameManager.Instance.gameUI.Interaction);
            Game.Run("interact 1 SoundTrapPlaced", "frames 1");
            Assert.Empty(Traps());
        }

        [Fact]
        public void AdminPlacesAFootstepsTrapAndANewGameClearsThem()
        {
            Game.Round();
            int mark = Game.Mark;
            Admin();
            Assert.True(Game.Logged(mark, "sons=1."));
            Assert.Single(Traps());
            // Going back to Pregame starts a new game, which must clear every trap still placed.
            Game.Run("state Pregame", "frames 1");
            Assert.Empty(Traps());
        }
    }
}
