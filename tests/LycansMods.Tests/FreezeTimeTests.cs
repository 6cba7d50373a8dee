/*
 * Tests the freeze-time mod, which scales the host's day clock by the VitessePourcent setting. Day
 * starts a round at 8 h, and Advance measures how far the clock moves in 50 frames, which is one
 * second. The tests cover scaling and the cap, wrapping past midnight, the dawn transition,
 * freezing during another event, the Pause toggle, the Ctrl+keypad speed keys, and the refusal to
 * load outside dev mode. Each test that changes the speed, the event flag or the key state
 * restores it in a finally block.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class FreezeTimeTests
    {
        /// <summary>
        /// Read by the EventLock predicate that the event tests publish, so setting it true starts
        /// the "event".
        /// </summary>
        private static bool _event;

        public FreezeTimeTests() => Game.Start();

        private static ConfigEntry<int> Speed => Game.Config<int>("lycans.freezetime", "Général", "VitessePourcent");
        private static LightingManager Clock => GameManager.LightingManager;

        /// <summary>A fresh round in the day (the clock is set before the hunt, so no dawn is crossed).</summary>
        private static void Day()
        {
            Game.Run("state Pregame");
            // Setting the clock before the hunt starts keeps the hunt from opening on a dawn.
            Clock.TimeOfDay = 8f;
            // A pre-game frame sees the day, so that the hunt doesn't start on a dawn.
            Game.Run("frames 1", "state Play");
        }

        /// <summary>How far the host's clock moves in one second of the hunt from 8 h.</summary>
        private static float Advance()
        {
            Clock.TimeOfDay = 8f;
            // 50 frames make one second; at 100 % the clock moves by 0.1 hours.
            Game.Run("frames 50");
            return Clock.TimeOfDay - 8f;
        }

        [Fact]
        public void LoadsWithDevModeAndIsRefusedWithout()
        {
            // Tests run in dev mode, so the installed plugin is enabled.
            Assert.True(BepInEx.Bootstrap.Chainloader.PluginInfos["lycans.freezetime"].Instance.enabled);

            Game.SetDevMode(false);
            int mark = Game.Mark;
            // A second plugin component created with dev mode off disables itself, logs the
            // refusal and binds no config entries. Dev mode is switched back on right away for the
            // other tests.
            var refused = new GameObject("again").AddComponent<LycansMod.FreezeTime.Plugin>();
            Game.SetDevMode(true);

            Assert.False(refused.enabled);
            Assert.True(Game.Logged(mark, "Lycans Freeze Time : mod en développement"));
            Assert.Empty(refused.Config.Keys);
        }

        [Fact]
        public void ClockAdvanceIsScaledBySpeedAndWraps()
        {
            Day();
            int old = Speed.Value;
            try
            {
                Speed.Value = 100;
                float normal = Advance();
                Assert.Equal(0.1f, normal, 3);
                Speed.Value = 200;
                Assert.Equal(2f * normal, Advance(), 3);
                Speed.Value = 0;
                Assert.Equal(0f, Advance(), 4);
                Speed.Value = 5000;
                // At 5000 % the clock moves only 10 times the normal step, so the speed is capped
                // at 1000 %.
                Assert.Equal(10f * normal, Advance(), 3);

                Speed.Value = 200;
                // At 200 % one second adds 0.2 hours: 23.95 + 0.2 = 24.15, which wraps to 0.15.
                Clock.TimeOfDay = 23.95f;
                Game.Run("frames 50");
                Assert.Equal(0.15f, Clock.TimeOfDay, 3);

                // Frozen, but the tick that reaches dawn starts the transition: its step is kept.
                Speed.Value = 0;
                Clock.TimeOfDay = 5.999f;
                Game.Run("frames 1");
                Assert.True(Clock.IsTransition);
                Assert.True(Clock.TimeOfDay > 6f);
                // The dawn transition carries on while the speed is 0 and leads into the meeting.
                Game.Run("frames 151");
                Assert.Equal(GameState.EGameState.Meeting, GameManager.LocalGameState);
            }
            finally { Speed.Value = old; }
        }

        [Fact]
        public void AnotherBigEventFreezesTheClockUntilItEnds()
        {
            Day();
            // The freeze mod sees "test-event" as a running event for as long as _event is true.
            EventLock.Publish("test-event", () => _event);
            var freeze = Game.Config<bool>("lycans.freezetime", "Général", "FigerPendantEvenements");
            int mark = Game.Mark;
            try
            {
                _event = true;
                Assert.Equal(0f, Advance(), 4);
                freeze.Value = false;
                // With FigerPendantEvenements off, the event no longer holds the clock.
                Assert.True(Advance() > 0.09f);
                freeze.Value = true;
                Assert.Equal(0f, Advance(), 4);
                _event = false;
                Assert.True(Advance() > 0.09f);
            }
            finally { _event = false; freeze.Value = true; }

            // Logged once per change: frozen, resumed (option off), frozen, resumed (event over).
            Assert.Equal(2, Game.Since(mark).Count(l => l.Contains("[FreezeTime] test-event : temps figé.")));
            Assert.Equal(2, Game.Since(mark).Count(l => l.Contains("[FreezeTime] Événement terminé : le temps reprend.")));
        }

        [Fact]
        public void OnAClientEveryToastSaysItHasNoEffect()
        {
            Day();
            // Runs as a client, which cannot set the time, so the toast says the freeze has no
            // effect.
            LycansGame.Runner.AsClient = true;
            try
            {
                Game.Run("key Pause", "frames 1");
                Assert.Contains("Temps FIGÉ (sans effet : seul l'hôte règle le temps)", GUI.Shown);
            }
            finally { Game.Run("key Pause"); LycansGame.Runner.AsClient = false; }
        }

        [Fact]
        public void PauseKeyTogglesTheFreezeInDevModeOnly()
        {
            Day();
            // The toast is drawn from the next frame on.
            Game.Run("key Pause", "frames 1");
            Assert.Contains("Temps FIGÉ", GUI.Shown);
            Assert.Equal(0f, Advance(), 4);
            Game.Run("key Pause", "frames 1");
            Assert.Contains("Temps repris", GUI.Shown);
            Assert.True(Advance() > 0.09f);

            // With dev mode off the Pause key does nothing: no toast appears and the clock keeps
            // moving.
            Game.SetDevMode(false);
            Game.Run("key Pause", "frames 1");
            Game.SetDevMode(true);
            Assert.DoesNotContain("Temps FIGÉ", GUI.Shown);
            Assert.True(Advance() > 0.09f);
        }

        [Fact]
        public void CtrlKeypadKeysDoubleHalveAndResetTheSpeed()
        {
            Day();
            int old = Speed.Value;
            EventLock.Publish("test-event", () => _event);
            try
            {
                Game.Run("hold LeftControl");
                Speed.Value = 0;
                // Ctrl+KeypadPlus doubles the speed, and from 0 it gives 2.
                Game.Run("key KeypadPlus");
                Assert.Equal(2, Speed.Value);
                Speed.Value = 600;
                // 600 doubled is 1200, which is capped at 1000.
                Game.Run("key KeypadPlus");
                Assert.Equal(1000, Speed.Value);
                Speed.Value = 3;
                // Halving 3 twice ends at 1, so halving never goes below 1.
                Game.Run("key KeypadMinus", "key KeypadMinus", "frames 1");
                Assert.Equal(1, Speed.Value);
                Assert.Contains("Vitesse du temps : 1 %", GUI.Shown);
                string file = BepInEx.Bootstrap.Chainloader.PluginInfos["lycans.freezetime"].Instance.Config.ConfigFilePath;
                // A speed set from the keys is written to the config file.
                Assert.Contains("VitessePourcent = 1", File.ReadAllText(file));

                // Keypad0: normal speed, the Pause freeze lifted, an event freeze kept.
                Game.Run("key Pause");
                _event = true;
                Game.Run("key Keypad0", "frames 1");
                Assert.Equal(100, Speed.Value);
                Assert.Contains("Vitesse du temps normale", GUI.Shown);
                // After Keypad0 the speed is 100 % again, but the event still holds the clock at 0
                // until _event is cleared.
                Assert.Equal(0f, Advance(), 4);
                _event = false;
                Assert.Equal(0.1f, Advance(), 3);
            }
            finally { Game.Run("hold LeftControl off"); _event = false; Speed.Value = old; }
        }
    }
}
