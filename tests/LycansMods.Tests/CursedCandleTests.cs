/*
 * Tests the cursed candle mod by driving a simulated game. Helpers spawn a candle and hand it
 * over, record the achievement reports made while commands run, and place the local player in
 * front of a numbered lantern. The tests then check placing, burn-out, snuffing, the shared light
 * radius and lantern curses through scene objects, log lines, light components and CandleHooks. A
 * test that changes a config value puts it back in a finally block, so later tests read the
 * defaults again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Candle = LycansMod.CursedCandleItem.Plugin;
using CandleItem = LycansMod.CursedCandleItem.CursedCandleItem;

namespace LycansMods.Tests
{
    public class CursedCandleTests
    {
        /// <summary>
        /// Static so the count keeps rising across tests, which gives each taken candle a distinct
        /// name that the interact command can target.
        /// </summary>
        private static int _count;

        /// <summary>
        /// xUnit builds a new instance for every test, so Game.Start runs before each one.
        /// </summary>
        public CursedCandleTests() => Game.Start();

        /// <summary>
        /// Reads an entry in this mod's config section; tests set these values directly and reset
        /// them afterwards.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Candle.Guid, "Général", key);

        /// <summary>
        /// Only root objects named exactly CursedCandle count as placed candles; Take renames the
        /// candle it hands over, so a held candle never matches.
        /// </summary>
        private static List<GameObject> Candles() => SceneManager.GetActiveScene().GetRootGameObjects().Where(g => g.name == "CursedCandle").ToList();

        /// <summary>A candle appears beside the player, who takes it.</summary>
        private static CandleItem Take(string player = "1")
        {
            // Emptying the hand first lets the interaction below pick up the new candle.
            Game.Player(player).Item?.DestroyItem(); // the Chef's ladle
            // Vector3.forward is the world z axis, not the player's facing, so the candle always
            // spawns one metre toward +z from the player.
            var candle = (CandleItem)CustomItems.Spawn("CursedCandleItem", Game.Player(player).transform.position + Vector3.forward, Quaternion.identity);
            candle.name = "Bougie " + ++_count;
            // The interact command finds its target by object name, which is why a unique name is
            // set just above.
            Game.Run("interact " + player + " " + candle.name);
            return candle;
        }

        /// <summary>The achievements reported to the local player's profile while the commands run.</summary>
        private static List<string> Reported(params string[] commands)
        {
            // Keeps the handler currently stored in the AppDomain slot so it can be restored, and
            // starts an empty list for this call.
            var (old, got) = (AppDomain.CurrentDomain.GetData("lycans.achievements.apply") as Action<string, string, string, long>, new List<string>());
            // Each report is stored as operation and key joined by a bar, for example
            // inc|candles_lit; the value and count are dropped.
            Achievements.Publish((op, key, value, n) => got.Add(op + "|" + key));
            // The previous handler is republished even when a command throws.
            try { Game.Run(commands); } finally { Achievements.Publish(old); }
            return got;
        }

        /// <summary>The local player stands 2 m before the lantern, its light at eye height, and looks at it
        /// (a while later: a holder curses at most every 0.5 s).</summary>
        private static Lantern AimLantern(int number)
        {
            Lantern lantern = GameObject.Find("Lantern " + number).GetComponent<Lantern>();
            // The offset (0, -1, -2) puts the player two metres back along z and one metre lower
            // than the lantern.
            Game.Player("1").transform.position = lantern.transform.position + new Vector3(0f, -1f, -2f);
            // One frame applies the move before the look. The 30 frames that follow let the 0.5 s
            // interval between curses pass.
            Game.Run("frames 1", "look Lantern " + number, "frames 30");
            return lantern;
        }

        /// <summary>Admin menu: a candle at the local player's feet.</summary>
        private static void Admin() => Game.Run("key F10", "click Poser une bougie à mes pieds", "key F10");

        [Fact]
        public void LoadsWithItsSettingsTextsAndPanel()
        {
            // Defaults: active, 60 s duration and a 12 m light radius.
            Assert.Equal((true, 60, 12f), (Setting<bool>("Active").Value, Setting<int>("DureeSecondes").Value, Setting<float>("RayonLumiere").Value));
            var texts = new List<string>();
            // Fetches the snuff prompt in each language, in the order of Translations.Languages.
            // The language is then set back to auto so no later test runs in the last language.
            try { foreach (string language in Translations.Languages) { Translations.SetLanguage(language); texts.Add(Translations.Get("CANDLE_UI_SNUFF")); } }
            finally { Translations.SetLanguage("auto"); }
            Assert.Equal("Souffler la bougie|Blow out the candle|Kerze auspusten|Apagar la vela|Mumu söndür|Spegni la candela", string.Join("|", texts));
            Assert.Contains("item:candle", ModRegistry.AllCapabilities());
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == Candle.Name);
            Assert.Equal("items", section.ChapterId);
            // Each field's label is joined with its bounds. Later tests set 1 s and 100 m, which
            // these 10 and 40 limits clamp.
            Assert.Equal(new[] { "Durée (s) 10-300", "Rayon de lumière (m) 3-40" }, section.Fields.Select(f => f.Label + " " + f.Min + "-" + f.Max));
            Assert.True(Game.Logged(0, "Lycans Cursed Candle Item 1.0.2 chargé (actif=True)."));
        }

        [Fact]
        public void CoreSpawnsTheCandleWhileActiveAsASingleUseItem()
        {
            Assert.True(Game.Logged(0, "[Items] Objet « CursedCandleItem » enregistré."));
            Assert.Equal("Cursed candle", CustomItems.NameOf("CursedCandleItem"));
            // Pooled follows the Active setting: turning it off takes the candle out of the spawn
            // pool, and finally turns it back on.
            Assert.True(Game.Pooled("CursedCandleItem"));
            Setting<bool>("Active").Value = false;
            try { Assert.False(Game.Pooled("CursedCandleItem")); }
            finally { Setting<bool>("Active").Value = true; }

            CandleItem candle = Take();
            // A single-use item: one charge, no trigger, reset or animation delay, and the item is
            // destroyed once empty.
            Assert.Equal((1, 0f, 0f, 0f, true), (candle.ItemQuantity, candle.triggerDelay, candle.resetDelay, candle.animationDuration, candle.destroyWhenEmpty));
            Assert.Same(CustomItems.IconOf("CursedCandleItem"), candle.sprite);
            Assert.Equal(2, candle.transform.Find("CursedCandleItemVisual").childCount);
        }

        [Fact]
        public void UsingItPlacesABurningCandleAheadThatGoesOutInTime()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            Take();
            Setting<int>("DureeSecondes").Value = 1; // sent as 10 s, the panel's least
            try
            {
                int mark = Game.Mark;
                // Q uses the held item, and one frame lets the placed candle appear.
                List<string> reports = Reported("key Q", "frames 1");
                GameObject candle = Candles().Single();
                // The expected spot is 0.6 m along the player's facing; the height is left out of
                // the comparison.
                Vector3 ahead = alice.transform.position + alice.transform.forward * 0.6f;
                Assert.Equal((ahead.x, ahead.z), (candle.transform.position.x, candle.transform.position.z));
                // Placing the candle uses up the item and adds to the candles_lit counter.
                Assert.True(alice.Item == null && reports.Contains("inc|candles_lit"));
                Assert.True(Game.Logged(mark, "[CursedCandle] Alice pose une bougie maudite."));
                Light light = candle.GetComponentInChildren<Light>();
                // The candle's light takes color (0.62, 0.25, 1), and its range equals the 12 m
                // RayonLumiere default.
                Assert.Equal((0.62f, 0.25f, 1f, 12f), (light.color.r, light.color.g, light.color.b, light.range));
                Assert.True(candle.GetComponent<SphereCollider>().isTrigger && candle.GetComponentInChildren<ParticleSystem>() != null);
                // With the duration clamped to 10 s, 400 frames should leave the wax almost gone,
                // and 110 more frames should outlast the burn.
                Game.Run("frames 400");
                Assert.InRange(candle.transform.GetChild(0).localScale.y, 0.02f, 0.05f); // the wax burnt down
                Game.Run("frames 110");
                Assert.Empty(Candles());
            }
            finally { Setting<int>("DureeSecondes").Value = 60; }
            // After the burn-out, the admin menu still places a new candle.
            Admin();
            Assert.Single(Candles());
        }

        [Fact]
        public void AnyoneAliveAndNearBlowsACandleOut()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            // A villager: his death doesn't end the game.
            PlayerController bruno = LycansGame.Players.First(p => p != alice && p.Role == PlayerController.PlayerRole.Villager);
            Admin();
            GameObject candle = Candles().Single();
            // The aim distance decides the prompt: at 3 m there is no snuff offer and at 2 m it
            // appears, so the reach lies between the two.
            alice.UpdateRayCast(candle, 3f);
            Assert.NotEqual("CANDLE_UI_SNUFF", GameManager.Instance.gameUI.Interaction);
            alice.UpdateRayCast(candle, 2f);
            Assert.Equal("CANDLE_UI_SNUFF", GameManager.Instance.gameUI.Interaction);

            // Bruno's machine asks from afar, then dead: the host refuses.
            bruno.transform.position = candle.transform.position + Vector3.right * 4f;
            // The first request comes from 4 m away. The second comes after the player's death,
            // from right on the candle. The candle surviving both shows that the host refuses a
            // request when either distance or life fails.
            ActionRequests.Request("candle.snuffRequest", bruno, 0, candle.transform.position);
            Game.Run("kill " + bruno.PlayerData.Username, "frames 1");
            bruno.transform.position = candle.transform.position;
            ActionRequests.Request("candle.snuffRequest", bruno, 0, candle.transform.position);
            Game.Run("frames 1");
            Assert.Single(Candles());

            int mark = Game.Mark;
            // The local player's own interaction is enough to remove the candle.
            Game.Run("interact 1 CursedCandle");
            Assert.Empty(Candles());
            Assert.True(Game.Logged(mark, "[CursedCandle] Alice souffle une bougie maudite."));
        }

        [Fact]
        public void CandleLightIsSharedWithOtherModsWithinItsRadius()
        {
            Game.Round();
            // No candle is placed yet, so the player's spot is unlit.
            Assert.False(CandleHooks.InLight(Game.Player("1").transform.position));
            Admin();
            Vector3 at = Candles().Single().transform.position;
            // With the 12 m default radius, 11 m above the candle still finds it and 13 m is
            // outside the light.
            Assert.Equal(at, CandleHooks.Nearest(at + Vector3.up * 11f));
            Assert.False(CandleHooks.InLight(at + Vector3.up * 13f));
            // The stored 100 is capped at 40 m: a point 39 m up is lit, and one 41 m up finds no
            // candle.
            Setting<float>("RayonLumiere").Value = 100f; // read as 40 m
            try
            {
                Assert.True(CandleHooks.InLight(at + Vector3.up * 39f));
                Assert.Null(CandleHooks.Nearest(at + Vector3.up * 41f));
            }
            finally { Setting<float>("RayonLumiere").Value = 12f; }
        }

        [Fact]
        public void AimingALanternWithTheCandleOffersToCurseItAndAClientRelaysTheAim()
        {
            Game.Round();
            Take();
            AimLantern(1);
            // With the candle in hand and the lantern in view, the prompt is offered.
            Assert.Contains("[Q] Maudire la lanterne", GUI.Shown);

            var runner = LycansGame.Runner;
            // Cleared so that only the messages sent during the client frames below are inspected.
            runner.SentRpcs.Clear();
            runner.AsClient = true;
            try { Game.Run("frames 1"); Game.Player("1").transform.position += Vector3.left * 3f; Game.Run("frames 2"); } // then the aim is lost
            finally { runner.AsClient = false; }
            int hash = ModProposals.Hash("candle.aim");
            // Reads the proposal hash at byte 8 and the int payload at byte 16 of every sent
            // message. The expected 1 then 0 is the aim being taken and then lost.
            Assert.Equal(new[] { 1, 0 }, runner.SentRpcs.Where(m => BitConverter.ToInt32(m, 8) == hash).Select(m => BitConverter.ToInt32(m, 16)));
        }

        [Fact]
        public void UsingItOnALanternCursesItForEveryoneAndKeepsTheCandle()
        {
            Game.Round();
            CandleItem candle = Take();
            Lantern lantern = AimLantern(2);
            // The lantern is switched off first, so the test can see the curse turn it back on.
            lantern.Switch(false);
            int mark = Game.Mark;
            List<string> reports = Reported("key Q", "frames 1");
            // Cursing keeps the same candle in hand and places none.
            Assert.Same(candle, Game.Player("1").Item);
            Assert.Empty(Candles());
            Light light = lantern.GetComponentInChildren<Light>();
            Assert.True(lantern.active && light.enabled);
            // The tint keeps the candle light's red-to-blue ratio: 0.62 to 1.
            Assert.Equal(0.62f, light.color.r / light.color.b, 3);
            Assert.Contains("inc|lanterns_cursed", reports);
            Assert.True(Game.Logged(mark, "[CursedCandle] Alice maudit une lanterne."));
            // A cursed lantern also counts as candle light for other mods reading CandleHooks.
            Assert.Equal(lantern.transform.position, CandleHooks.Nearest(lantern.transform.position + Vector3.up));

            // A remote holder curses from the aim his machine relays, while it is fresh (0.6 s).
            PlayerController bruno = Game.Player("Bruno");
            Lantern other = GameObject.Find("Lantern 3").GetComponent<Lantern>();
            Take("Bruno");
            bruno.transform.position = other.transform.position + Vector3.back * 2f;
            // The relayed aim at lantern 3 carries value 1. After 40 frames it is older than the
            // 0.6 s window, so the use below places a candle instead of cursing.
            ActionRequests.Request("candle.aim", bruno, 1, other.transform.position);
            Game.Run("frames 40");
            bruno.UseItem();
            Game.Run("frames 1");
            Assert.Single(Candles()); // stale: the candle was placed
            Take("Bruno");
            // A fresh relayed aim followed by an immediate use curses the lantern.
            ActionRequests.Request("candle.aim", bruno, 1, other.transform.position);
            bruno.UseItem();
            Game.Run("frames 1");
            Assert.True(Game.Logged(mark, "[CursedCandle] Bruno maudit une lanterne."));
        }

        [Fact]
        public void SwitchingACursedLanternOffOrANewGameLiftsTheCurse()
        {
            Game.Round();
            Take();
            Lantern lantern = AimLantern(4);
            Light light = lantern.GetComponentInChildren<Light>();
            Color before = light.color;
            Game.Run("key Q", "frames 1");
            Assert.NotEqual(before, light.color);
            // Switching the lantern off restores the original color and removes it from the shared
            // light.
            lantern.Switch(false);
            Game.Run("frames 1");
            Assert.Equal(before, light.color);
            Assert.Null(CandleHooks.Nearest(lantern.transform.position));

            // Thirty frames let the curse interval pass before cursing again. The admin candle
            // adds a placed one, so the new game has both a cursed lantern and a candle to clear.
            Game.Run("frames 30", "key Q", "frames 1");
            Admin();
            Assert.NotEqual(before, light.color);
            // Returning to Pregame restores the lantern color and removes every placed candle.
            Game.Run("state Pregame");
            Assert.Equal(before, light.color);
            Assert.Empty(Candles());
        }
    }
}
