/*
 * Exercises the Magnifier item through the Game test harness, on state shared by every test that
 * the constructor's Game.Start sets up. Murder stages a death with an optional killer who then
 * walks east, and Inspect hands a fresh Loupe to a player standing at the corpse, uses it and
 * returns only a toast that was not already on screen. The tests then check that toast, the log
 * lines after a mark and the MagnifierArrow object. Frame counts stand for game time: 250 frames
 * give "5 s" at a time scale of 1. Any setting a test changes is put back in a finally block.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using Magnifier = LycansMod.MagnifierItem.Plugin;

namespace LycansMods.Tests
{
    public class MagnifierTests
    {
        /// <summary>
        /// Static, so it keeps counting across tests and every spawned loupe gets a new name;
        /// "interact" then reaches the loupe just spawned, not one left from an earlier test.
        /// </summary>
        private static int _count;

        public MagnifierTests() => Game.Start();

        private static ConfigEntry<bool> Setting(string key) => Game.Config<bool>(Magnifier.Guid, "Général", key);

        private static string Name(PlayerController p) => p.PlayerData.Username.ToString();

        /// <summary>
        /// Found by name on every read, so it is null once the arrow is gone. The tests rely on
        /// that after it expires, after a trail-less kill and when the direction is hidden.
        /// </summary>
        private static GameObject Arrow => GameObject.Find("MagnifierArrow");

        /// <summary>A fresh round; a villager (not the local player) is killed by the wolf, the hunter or nobody, and
        /// the killer walks that far east; the frames pass. Returns the corpse.</summary>
        private static PlayerController Murder(PlayerController.PlayerRole? by, int frames = 250, float walk = 5f)
        {
            Game.Run("state Pregame");
            GameManager.LightingManager.TimeOfDay = 8f; // a morning, seen by a pre-game frame: no meeting at dawn
            Game.Run("frames 1", "state Play");
            if (Arrow != null) UnityEngine.Object.DestroyImmediate(Arrow); // an earlier test's
            // The corpse is never the local player, who is player "1" and does the inspecting by
            // default.
            PlayerController victim = LycansGame.Players.First(p => p != PlayerController.Local && p.Role == PlayerController.PlayerRole.Villager);
            // With no role given there is no killer, and the kill command carries the victim's
            // name alone: a death with no one to blame.
            PlayerController killer = by.HasValue ? LycansGame.Players.First(p => p.Role == by.Value) : null;
            Game.Run("kill " + Name(victim) + (killer != null ? " " + Name(killer) : ""));
            // The step is along +x only, so a trail points due east. The wolf test reads this as a
            // yaw of 90 degrees at the corpse's x.
            if (killer != null) killer.transform.position += new Vector3(walk, 0f, 0f);
            // The default 250 frames put the inspection 5 s after the death, which is what the
            // expected toasts read.
            Game.Run("frames " + frames);
            return victim;
        }

        /// <summary>The player walks up to the corpse, is handed a Loupe and uses it; the toast shown to the local player.</summary>
        private static string Inspect(PlayerController corpse, string player = "1")
        {
            PlayerController user = Game.Player(player);
            user.Item?.DestroyItem(); // the Chef's ladle
            Game.Run("goto " + player + " " + Name(corpse));
            Item loupe = CustomItems.Spawn("MagnifierItem", user.transform.position, Quaternion.identity);
            loupe.name = "Loupe " + ++_count;
            Game.Run("interact " + player + " " + loupe.name);
            // A matching toast may still be on screen from before. Comparing against it makes
            // Inspect return null when use added nothing new, which is how a user other than the
            // local player shows up.
            string before = GUI.Shown.FirstOrDefault(t => t.StartsWith("Died") || t.StartsWith("Impossible"));
            user.UseItem();
            Game.Run("frames 1");
            // The loupe is used up whenever it is used beside a corpse, whoever holds it.
            Assert.Null(user.Item);
            string shown = GUI.Shown.FirstOrDefault(t => t.StartsWith("Died") || t.StartsWith("Impossible"));
            return shown == before ? null : shown;
        }

        [Fact]
        public void ActiveBringsTheLoupeIntoThePoolWithItsModelAndIcon()
        {
            // A mark of 0 searches the whole log since start-up. The plug-in reports itself loaded
            // with Active off.
            Assert.True(Game.Logged(0, "Lycans Magnifier Item 1.0.1 chargé (actif=False)."));
            Assert.Equal("Magnifier", CustomItems.NameOf("MagnifierItem"));
            Assert.Equal(128, CustomItems.IconOf("MagnifierItem").texture.width); // the model's portrait
            Item loupe = CustomItems.Spawn("MagnifierItem", Vector3.zero, Quaternion.identity);
            Assert.Equal(3, loupe.transform.Find("MagnifierItemVisual").GetComponentsInChildren<MeshRenderer>().Length);
            loupe.DestroyItem();
            // While inactive the item is not in the pool, even though it can still be spawned and
            // named. Switching Active on adds it, and the finally block turns it off again for the
            // other tests.
            Assert.False(Game.Pooled("MagnifierItem"));
            Setting("Active").Value = true;
            try { Assert.True(Game.Pooled("MagnifierItem")); }
            finally { Setting("Active").Value = false; }
        }

        [Fact]
        public void BesideAWolfsVictimItTellsWhenHowAndWhereTheKillerWent()
        {
            PlayerController corpse = Murder(PlayerController.PlayerRole.Wolf);
            int mark = Game.Mark;
            Assert.Equal("Died 5 s ago.\nClaw marks: a werewolf.\nThe arrow shows where the killer went.", Inspect(corpse));
            Assert.True(Game.Logged(mark, "[Magnifier] Alice examine " + Name(corpse) + "."));
            // The arrow stands at the corpse's x and faces +x, the way the wolf walked its 5
            // units.
            Assert.Equal((corpse.transform.position.x, 90f), (Arrow.transform.position.x, Mathf.Round(Arrow.transform.eulerAngles.y)));
            // 400 frames are 8 s at a time scale of 1: the toast has gone but the arrow remains.
            Game.Run("frames 400");
            Assert.DoesNotContain(GUI.Shown, t => t.StartsWith("Died")); // 8 s
            Assert.NotNull(Arrow);
            Time.timeScale = 10f;
            // At ten times speed, 36 frames are another 7.2 s of game time, about 15 s after the
            // inspection, and by then the arrow is gone.
            try { Game.Run("frames 36"); }
            finally { Time.timeScale = 1f; }
            Assert.Null(Arrow); // 15 s
        }

        [Fact]
        public void OnlyBesideACorpseAndOnlyItsUserLearnsAnything()
        {
            // A hunter's kill with only a 0.9 step away. The toast later reads a gunshot and no
            // trail, and no arrow appears.
            PlayerController corpse = Murder(PlayerController.PlayerRole.Hunter, 250, 0.9f);
            PlayerController alice = Game.Player("1");
            alice.Item?.DestroyItem();
            Item loupe = CustomItems.Spawn("MagnifierItem", alice.transform.position, Quaternion.identity);
            loupe.name = "Loupe " + ++_count;
            // Alice is still at her spawn, so "key Q" uses nothing and the loupe stays in her
            // hand.
            Game.Run("interact 1 " + loupe.name, "key Q", "frames 1");
            Assert.Same(loupe, alice.Item); // no corpse within 3 m

            // Any other living player. Their inspection is logged but produces no toast for the
            // local player.
            PlayerController other = LycansGame.Players.First(p => p != alice && !p.IsDead);
            int mark = Game.Mark;
            Assert.Null(Inspect(corpse, Name(other)));
            Assert.True(Game.Logged(mark, "[Magnifier] " + Name(other) + " examine"));
            Assert.Equal("Died 5 s ago.\nA gunshot wound.\nThe killer left no trail.", Inspect(corpse));
            Assert.Null(Arrow);
        }

        [Fact]
        public void WithNoKillerThereIsNoSignOfAStruggle()
        {
            Time.timeScale = 10f; // a minute of the game in 6 s of frames
            PlayerController corpse;
            // 305 frames at a time scale of 10 are 61 s of game time, shown as "1 min 1 s".
            try { corpse = Murder(null, 305); }
            finally { Time.timeScale = 1f; }
            Assert.Equal("Died 1 min 1 s ago.\nNo sign of a struggle.", Inspect(corpse));
        }

        [Fact]
        public void ANewGameForgetsEveryDeath()
        {
            PlayerController corpse = Murder(PlayerController.PlayerRole.Wolf, 1);
            // The new round clears every recorded death, and the second kill happens while this
            // machine acts as a client, so no time is stored for it.
            Game.Round();
            corpse.Runner.AsClient = true; // dead again while this machine plays a client: nothing recorded
            try { Game.Run("kill " + Name(corpse)); }
            finally { corpse.Runner.AsClient = false; }
            Assert.Equal("Impossible to tell when they died.", Inspect(corpse));
        }

        [Fact]
        public void TheHostCanHideTheCauseAndTheDirection()
        {
            // Both display settings are off, yet the kill still has a wolf's trail. The toast
            // keeps only the time and no arrow is placed.
            Setting("RevelerCause").Value = false;
            Setting("RevelerDirection").Value = false;
            try
            {
                PlayerController corpse = Murder(PlayerController.PlayerRole.Wolf);
                Assert.Equal("Died 5 s ago.", Inspect(corpse)); // the wolf's trail known, not shown
                Assert.Null(Arrow);
            }
            finally { Setting("RevelerCause").Value = true; Setting("RevelerDirection").Value = true; }
        }
    }
}
