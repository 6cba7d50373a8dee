/*
 * Tests for the possession potion effect, where a drinker's movement is steered by a living
 * "guide" chosen by the host. Each test clears effects with Game.Cure at the start and end,
 * because live effects would otherwise carry over between tests. AliceGuidesBruno builds a fixed
 * case by killing everyone but the first two players, so Alice is the only guide that can be
 * drawn. The tests check the chosen guide through the "[Possession] X est possédé par Y." log line
 * and check the screen through the text and textures recorded by GUI.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.PossessionPotion;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class PossessionTests
    {
        public PossessionTests() => Game.Start();

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        /// <summary>In the pre-game, everybody but Alice and Bruno dies and Bruno drinks: Alice, the only one left, guides him.</summary>
        private static PlayerController AliceGuidesBruno()
        {
            Game.Cure();
            Game.Run("state Pregame");
            // Kills every player after the first two with no killer, so Alice is the only living
            // candidate when Bruno is possessed.
            foreach (PlayerController p in LycansGame.Players.Skip(2)) p.Rpc_Kill(Fusion.PlayerRef.None);
            int mark = Game.Mark;
            CustomEffects.Apply("PossessionEffect", Game.Player("Bruno"), 15f);
            Game.Run("frames 1");
            Assert.True(Game.Logged(mark, "[Possession] Bruno est possédé par Alice."));
            return Game.Player("Bruno");
        }

        [Fact]
        public void DefinesTheEffectDrawnWhileActive()
        {
            // The defaults checked here are Active true and a duration of 15 s; the later tests
            // depend on them.
            Assert.Equal((true, 15), (Setting<bool>("Active").Value, Setting<int>("DureeSecondes").Value));
            Assert.Equal("Possession", Translations.Get("DUCK_EFFECT_POSSESSION"));
            Assert.Contains("potion:possession", ModRegistry.AllCapabilities());
            Assert.True(Game.Drawn("PossessionEffect"));
            Setting<bool>("Active").Value = false;
            // Turning Active off must take the effect out of the draw; the finally block turns it
            // back on so the next checks see it.
            try { Assert.False(Game.Drawn("PossessionEffect")); }
            finally { Setting<bool>("Active").Value = true; }
            Game.Drink("Bruno", "PossessionEffect");
            // Single() also checks that drinking makes exactly one live instance of the effect.
            PossessionEffect effect = CustomEffect.LiveInstances<PossessionEffect>().Single();
            Assert.Equal((15f, Effect.EffectType.Negative, new Color(0.55f, 0.15f, 0.75f)), (effect.duration, effect.effectType, effect.color));
            Game.Cure();
        }

        [Fact]
        public void TheHostDrawsALivingGuideAndRedrawsWhenHeDies()
        {
            Game.Cure();
            Game.Round();
            int mark = Game.Mark;
            Game.Drink("Bruno", "PossessionEffect");
            string line = Game.Since(mark).Single(l => l.Contains("[Possession] Bruno est possédé par "));
            // Takes the guide's name from the log line: the text after " par " (5 characters) with
            // the final period removed.
            PlayerController guide = Game.Player(line.Substring(line.IndexOf(" par ") + 5).TrimEnd('.'));
            Assert.True(guide != Game.Player("Bruno") && !guide.IsDead);
            mark = Game.Mark;
            guide.Rpc_Kill(Fusion.PlayerRef.None);
            Game.Run("frames 1");
            // Killing the guide must give exactly one new possession line, and that line names
            // someone else.
            Assert.Single(Game.Since(mark), l => l.Contains("[Possession] Bruno est possédé par ") && !l.Contains(guide.PlayerData.Username.ToString()));
            // Effect over: no more guide, so the next potion draws one again.
            Game.Cure();
            mark = Game.Mark;
            CustomEffects.Apply("PossessionEffect", Game.Player("Bruno"), 15f);
            Game.Run("frames 1");
            Assert.True(Game.Logged(mark, "[Possession] Bruno est possédé par "));
            Game.Cure();
        }

        [Fact]
        public void TheGuidesKeysSteerTheVictim()
        {
            PlayerController bruno = AliceGuidesBruno();
            Vector3 start = bruno.transform.position;
            Game.Run("hold W", "frames 20", "hold W off", "frames 2");
            Vector3 moved = bruno.transform.position - start;
            // Holding W moves Bruno more than 0.5 m and within 1° of his own forward direction, so
            // the guide's keys steer him.
            Assert.True(moved.magnitude > 0.5f && Vector3.Angle(moved, bruno.transform.forward) < 1f);
            Game.Cure();
            start = bruno.transform.position;
            Game.Run("hold W", "frames 20", "hold W off");
            // After the cure the same keys no longer move Bruno.
            Assert.Equal(start, bruno.transform.position);
            Game.Round();
        }

        [Fact]
        public void AVictimFollowsHisGuideNotHisOwnKeysUnlessClimbing()
        {
            Game.Cure();
            Game.Round();
            PlayerController me = Game.Player("1");
            Game.Drink("1", "PossessionEffect");
            Vector3 start = me.transform.position;
            Game.Run("hold W", "frames 20");
            // The local drinker ignores his own W while possessed.
            Assert.Equal(start, me.transform.position);    // his guide (a remote player) sends no keys
            // While climbing, the drinker's own keys work, so he rises.
            me.IsClimbing = true;
            Game.Run("frames 20", "hold W off");
            me.IsClimbing = false;
            Assert.True(me.transform.position.y > start.y);
            Game.Cure();
        }

        [Fact]
        public void TheVictimSeesAVeilAndTheGuideWhomHeSteers()
        {
            Game.Cure();
            Game.Round();
            Game.Drink("1", "PossessionEffect");
            Assert.Contains("POSSESSED", GUI.Shown);
            Assert.Contains("Someone else guides your steps…", GUI.Shown);
            // The veil is a white texture drawn over the full screen.
            Assert.Contains(GUI.Textures, t => t.Value == Texture2D.whiteTexture && t.Key.Equals(new Rect(0f, 0f, Screen.width, Screen.height)));
            // No name of the players after the first may appear, so the victim is not told who
            // guides him.
            Assert.DoesNotContain(GUI.Shown, s => LycansGame.Players.Skip(1).Any(p => s.Contains(p.PlayerData.Username.ToString())));

            PlayerController bruno = AliceGuidesBruno();
            Game.Run("state Play");
            float distance = Vector3.Distance(Game.Player("1").transform.position, bruno.transform.position);
            // The guide's HUD names the victim and gives the distance rounded to whole metres.
            Assert.Contains("You possess Bruno (" + Mathf.RoundToInt(distance) + " m): your movement also steers theirs", GUI.Shown);
            Game.Cure();
            Game.Round();
        }

        [Fact]
        public void BecomingPossessedPlaysItsSoundOnce()
        {
            Game.Cure();
            Game.Round();
            var before = AudioManager.Instance.transform.Cast<Transform>().ToList();
            Game.Drink("1", "PossessionEffect");
            Game.Run("frames 10");
            // Compares the audio manager's children before and after drinking, so only a
            // POSSESS_START source created by this drink counts; Single() fails if it played more
            // than once.
            AudioSource sound = AudioManager.Instance.transform.Cast<Transform>().Except(before).Single(t => t.name == "POSSESS_START").GetComponent<AudioSource>();
            Assert.Equal((0.9f, AudioManager.Instance.sfxMixer), (sound.volume, sound.outputAudioMixerGroup));
            Game.Cure();
        }
    }
}
