/*
 * Tests the Mimic plug-in on top of the Chests plug-in's two placed chests. Night runs each test
 * with the mod on, a 100 % Mimic chance and fully empty loot, after a night refill, with the local
 * player aimed at the first chest. Afterwards it puts back the three settings, clears MimicState's
 * Mask and HeldPlayer and releases the interact key. That state sits on the shared network carrier
 * and would otherwise carry into the next test. Reported, Heard and Until are probes: achievements
 * published, positional sounds played, and polling for up to 300 frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LycansMod.Chests;
using LycansMod.Mimic;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using Plugin = LycansMod.Mimic.Plugin;

namespace LycansMods.Tests
{
    public class MimicTests
    {
        public MimicTests() => Game.Start();

        private static BepInEx.Configuration.ConfigEntry<T> Cfg<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);
        private static BepInEx.Configuration.ConfigEntry<int> Empty => Game.Config<int>("lycans.chests", "Loot", "VidePourcent");
        /// <summary>
        /// Mask holds one bit per chest index, set while that chest is a Mimic. HeldPlayer is the
        /// held player's index, or -1 for nobody.
        /// </summary>
        private static MimicState State => ModNetworkHub.Carrier.GetComponent<MimicState>();
        private static PlayerController Alice => Game.Player("1");

        /// <summary>A night of the hunt, the mod on, every chest drawn a Mimic at the night's refill (its loot empty),
        /// the local player before the first chest, looking at it; settings, Mimics and hold undone after.</summary>
        private static void Night(Action test)
        {
            ChestsTests.Place(); // two chests on the map's edge
            // Read before the try so the finally block can restore exactly what the previous test
            // left.
            var (active, chance, empty) = (Cfg<bool>("Active").Value, Cfg<int>("ChancePourcent").Value, Empty.Value);
            try
            {
                (Cfg<bool>("Active").Value, Cfg<int>("ChancePourcent").Value, Empty.Value) = (true, 100, 100);
                Game.Round();
                ExtendedRoles.Set(Alice.Index, ExtendedRole.Villager);
                Game.Clock(20f);
                // A refill after the clock reaches 20 is a night refill, which draws the Mimics.
                GameManager.Instance.UpdateLoot(false);
                // The 90 frames let an open lid close and a running lunge end, as the trailing
                // comment says.
                Game.Run("goto 1 LycansChest_1", "look LycansChest_1", "frames 90"); // a lid left open closes, a lunge ends
                test();
            }
            finally
            {
                (Cfg<bool>("Active").Value, Cfg<int>("ChancePourcent").Value, Empty.Value) = (active, chance, empty);
                (State.Mask, State.HeldPlayer) = (0, -1);
                // Releases interact in case a test ended while still holding it.
                Game.Run("hold E off", "frames 1");
            }
        }

        /// <summary>The local player holds interact on the chest until its Mimic bites.</summary>
        private static void Open()
        {
            Game.Run("hold E");
            // A bite clears that chest's bit, so the chest stops being a Mimic. That is the signal
            // to let go.
            Until(() => !State.IsMimic(0));
            Game.Run("hold E off");
        }

        /// <summary>The Mimic achievements reported to the local player while it runs.</summary>
        private static List<string> Reported(Action act)
        {
            // Keeps the current achievement publisher from AppDomain data so it can be put back
            // after the run, even if the action throws.
            var (old, got) = (AppDomain.CurrentDomain.GetData("lycans.achievements.apply") as Action<string, string, string, long>, new List<string>());
            Achievements.Publish((op, key, value, n) => { if (key.Contains("mimic")) got.Add(key); });
            try { act(); } finally { Achievements.Publish(old); }
            return got;
        }

        /// <summary>The sounds played at a place while it runs.</summary>
        private static List<string> Heard(Action act)
        {
            var played = new List<string>();
            // Calls the original method after recording the clip, so the sound still plays while
            // it is being recorded.
            On.AudioManager.hook_PlayPosition hook = (orig, clip, at, mixer, range, volume) => { played.Add(clip); return orig(clip, at, mixer, range, volume); };
            On.AudioManager.PlayPosition += hook;
            try { act(); } finally { On.AudioManager.PlayPosition -= hook; }
            return played;
        }

        [Fact]
        public void ANightRefillDrawsTheMimicsADayOneOrOneWhileOffClearsThem() => Night(() =>
        {
            // Both chests drawn: bits 0 and 1 set gives 3.
            Assert.Equal(3, State.Mask);
            Game.Clock(10f);
            GameManager.Instance.UpdateLoot(false);
            // A refill by day clears every Mimic, as does a night refill with a 0 % chance.
            Assert.Equal(0, State.Mask);
            Game.Clock(20f);
            Cfg<int>("ChancePourcent").Value = 0;
            GameManager.Instance.UpdateLoot(false);
            Assert.Equal(0, State.Mask);
            Cfg<int>("ChancePourcent").Value = 100;
            int mark = Game.Mark;
            GameManager.Instance.UpdateLoot(false);
            Assert.True(Game.Logged(mark, "[Mimic] Coffres Mimics cette nuit : 11."));
            Cfg<bool>("Active").Value = false;
            GameManager.Instance.UpdateLoot(false);
            // With the mod off, even a night refill clears them.
            Assert.Equal(0, State.Mask);
        });

        [Fact]
        public void OpeningAMimicBitesHoldsTheOpenerAndLeavesRareLoot() => Night(() =>
        {
            Alice.Hunger = 80f;
            int mark = Game.Mark;
            Assert.Equal(new[] { "mimic_bites", "game.mimic_bites" }, Reported(Open));
            // The bitten chest stays closed and only its bit is cleared, 3 to 2.
            Assert.Equal((false, 2), (ChestHooks.IsOpen(0), State.Mask));
            // The bite takes 35 from 80, leaving 45. The lower bound allows for some further drain
            // during the frames Open waits.
            Assert.InRange(Alice.Hunger, 44.5f, 45f); // 35 % of 100
            // Slot 0 of chest 0 holds loot again, though empty loot was set to 100 %.
            Assert.True(ModNetworkHub.Carrier.GetComponent<ChestState>().Loot(0, 0) >= 0);
            Assert.True(Game.Logged(mark, "[Mimic] Le Mimic du coffre #1 mord Alice (35 d'endurance)."));
            Assert.False(Alice.IsCanMove());
            // After 160 frames the hold has ended.
            Game.Run("frames 160");
            Assert.True(Alice.IsCanMove());
        });

        [Fact]
        public void AMimicKillsAStarvedVillagerButLeavesAWolfItsFloor() => Night(() =>
        {
            // Endurance of 20 is below the bite's 35. The villager dies, a death is reported and
            // nobody stays held.
            Alice.Hunger = 20f;
            Assert.Equal(new[] { "mimic_bites", "game.mimic_bites", "mimic_deaths" }, Reported(Open));
            Assert.Equal((true, -1), (Alice.IsDead, State.HeldPlayer));

            PlayerController bruno = Game.Player("2");
            bruno.Role = PlayerController.PlayerRole.Wolf;
            // Transforms only if Bruno is not already in wolf form.
            if (!bruno.IsWolf) bruno.Rpc_TransformWolf();
            bruno.Hunger = 20f;
            // A wolf in wolf form opens no chest of the Chests plug-in: the hook stands for another opening.
            Assert.True(ChestHooks.RaiseBeforeOpen(bruno, 1));
            // The wolf survives with endurance floored at 0.25 and is held by the second chest.
            Assert.Equal((false, 0.25f, bruno.Index), (bruno.IsDead, bruno.Hunger, State.HeldPlayer));
        });

        [Fact]
        public void TheBittenChestLungesChompsAndComesBackToItsPose() => Night(() =>
        {
            Transform chest = ChestHooks.Root(0);
            (Vector3 at, Quaternion turn) = (chest.position, chest.rotation);
            Assert.Contains("MIMIC_ROAR", Heard(() => { Open(); Game.Run("frames 15"); }));
            Assert.NotEqual(at, chest.position);
            Assert.True(chest.Find("MimicTeethLower").gameObject.activeSelf);
            Game.Run("frames 20"); // the jaws have closed: the victim's screen flashes red
            // The flash is drawn as a screen-wide white texture.
            Assert.Contains(GUI.Textures, t => t.Value == Texture2D.whiteTexture && t.Key.width == Screen.width);
            Game.Run("frames 50");
            // After 85 frames in all, the chest is back exactly where it stood and the teeth are
            // hidden again.
            Assert.Equal((at, turn), (chest.position, chest.rotation));
            Assert.False(chest.Find("MimicTeethLower").gameObject.activeSelf);
        });

        [Fact]
        public void ALiveMimicTwitchesWatchesAtNightAndGrowlsNearby() => Night(() =>
        {
            Transform lid = ChestHooks.Lid(0);
            // Until returns the condition's final value, so it fails after 300 frames without the
            // twitch.
            Assert.True(Until(() => lid.localRotation != Quaternion.identity));
            Assert.True(Until(() => ChestHooks.Root(0).Find("MimicEyes").gameObject.activeSelf));
            Assert.Contains("MIMIC_GROWL", Heard(() => Game.Run("frames 330")));
            // By day the eyes are hidden.
            Game.Clock(10f);
            Assert.False(ChestHooks.Root(0).Find("MimicEyes").gameObject.activeSelf);
        });

        [Fact]
        public void ThePregameLeavesNoMimicAndNobodyHeld() => Night(() =>
        {
            Open();
            Game.Run("state Pregame");
            // The pre-game clears every Mimic and releases the player the bite was holding.
            Assert.Equal((0, -1), (State.Mask, State.HeldPlayer));
        });

        [Fact]
        public void AdminCommandsSetTheMimicsAndTurnTheModOn() => Night(() =>
        {
            Cfg<bool>("Active").Value = false;
            int mark = Game.Mark;
            Game.Admin("Plus aucun Mimic");
            // "Plus aucun Mimic" clears the mask and also turns the mod on.
            Assert.Equal((0, true), (State.Mask, Cfg<bool>("Active").Value));
            Game.Admin("Coffre visé → Mimic");
            Assert.Equal(1, State.Mask);
            // Looking down aims at no chest. The second "Coffre visé" then changes nothing and
            // writes no admin line, which is why only three lines are expected.
            Game.Run("look 0 -80");
            Game.Admin("Coffre visé → Mimic", "Tous les coffres → Mimics");
            // -1 has every bit set: all chests are Mimics.
            Assert.Equal(-1, State.Mask);
            Assert.Equal(new[] { "plus aucun Mimic", "coffre visé → Mimic : coffre #1 (sur 2)", "tous les coffres → Mimics (2 coffre(s))" },
                Game.Since(mark).Where(l => l.Contains("[Mimic] Admin : ")).Select(l => l.Substring(l.IndexOf("Admin : ") + 8).TrimEnd('.')));
        });

        [Fact]
        public void DebugLinesFollowTheMimicsAndEveryOpening() => Night(() =>
        {
            int mark = Game.Mark;
            Game.Run("frames 260");
            // The periodic debug line appears once or twice in 260 frames.
            Assert.InRange(Game.Since(mark).Count(l => l.Contains("[Mimic][Debug] actif=True")), 1, 2);
            Game.Admin("Plus aucun Mimic");
            mark = Game.Mark;
            Game.Run("frames 30");
            Assert.True(Game.Logged(mark, "[Mimic][Debug] actif=True, état réseau=True, masque=0, coffres=2"));
            // With no Mimics left, holding interact for 70 frames opens a plain chest, and the
            // opening is logged with Mimic=False.
            Game.Run("hold E", "frames 70", "hold E off");
            Assert.True(Game.Logged(mark, "[Mimic][Debug] Ouverture du coffre #1 par Alice : actif=True, état réseau=True, Mimic=False."));
        });

        /// <summary>
        /// Runs one frame at a time, at most 300, until the condition holds, then reports whether
        /// it does.
        /// </summary>
        private static bool Until(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++) Game.Run("frames 1");
            return done();
        }
    }
}
