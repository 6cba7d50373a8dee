/*
 * Tests the Louche (ladle) item. Its defaults and config panel are checked, and so is whether the
 * core item registry draws it only while Active. Taking it gives a single-use item that leaves the
 * map. Using it during the hunt brings collected loot back near the user and asks the chest refill
 * hook published in the AppDomain. Loot only returns if it meets the NourritureMin threshold.
 * Outside the hunt, or while inactive, using it does nothing. A static hook records whether the
 * ladle was in each round's spawn pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.SpatulaItem;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SpatulaTests
    {
        /// <summary>
        /// The hook is registered once for the whole run and sets _ladleInPool at every round's
        /// item spawn. The flag is static, so it works across the new class instance xUnit creates
        /// for each test.
        /// </summary>
        private static bool _poolWatched, _ladleInPool;
        private static int _ladles;

        public SpatulaTests() => Game.Start();

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        /// <summary>A Louche appears beside the local player, who takes it with empty hands.</summary>
        private static SpatulaItem Take()
        {
            PlayerController alice = Game.Player("1");
            // The player's current item is destroyed first, so the pick-up happens with empty
            // hands.
            alice.Item?.DestroyItem();
            var ladle = (SpatulaItem)CustomItems.Spawn("SpatulaItem", alice.transform.position + Vector3.forward, Quaternion.identity);
            ladle.name = "Louche " + ++_ladles;
            Game.Run("interact 1 " + ladle.name);
            return ladle;
        }

        [Fact]
        public void LoadsWithItsSettingsCapabilityAndPanel()
        {
            Assert.True(Setting<bool>("Active").Value);
            Assert.Equal(8f, Setting<float>("Rayon").Value);
            Assert.Equal(30, Setting<int>("ChancePourcent").Value);
            Assert.Equal(0, Setting<int>("NourritureMin").Value);
            Assert.Contains("item:spatula", ModRegistry.AllCapabilities());
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == Plugin.Name);
            Assert.Equal("items", section.ChapterId);
            // Only the radius and chance settings appear in the panel, with ranges 1–30 m and
            // 0–100 %.
            Assert.Equal(new[] { "Rayon (m) 1-30", "Chance (%) 0-100" }, section.Fields.Select(f => f.Label + " " + f.Min + "-" + f.Max));
            Assert.True(Game.Logged(0, "Lycans Spatula Item 1.0.3 chargé (actif=True)."));
        }

        [Fact]
        public void CoreRegistersTheLadleAndDrawsItOnlyWhileActive()
        {
            Assert.True(Game.Logged(0, "[Items] Objet « SpatulaItem » enregistré."));
            string language = Translations.Choice;
            Translations.SetLanguage("fr");
            Assert.Equal("Louche", CustomItems.NameOf("SpatulaItem"));
            Translations.SetLanguage("en");
            Assert.Equal("Ladle", CustomItems.NameOf("SpatulaItem"));
            // The language chosen before the test is restored, so later tests read text in the
            // expected language.
            Translations.SetLanguage(language);
            Assert.NotNull(CustomItems.IconOf("SpatulaItem"));
            if (!_poolWatched)
            {
                _poolWatched = true;
                // The hook runs before GameManager.SpawnRandomItems, at priority −1000. It reads
                // the "custom" spawner map and records whether the ladle is in it.
                HookPipeline.Register("GameManager.SpawnRandomItems", -1000, "tests", HookPhase.Before,
                    data => _ladleInPool = ((IDictionary<string, Action<Vector3, Quaternion>>)data["custom"]).ContainsKey("SpatulaItem"));
            }
            Game.Round();
            Assert.True(_ladleInPool);
            Setting<bool>("Active").Value = false;
            try
            {
                Game.Round();
                Assert.False(_ladleInPool);
            }
            finally { Setting<bool>("Active").Value = true; }
        }

        [Fact]
        public void ALadleIsSingleUseAndLeavesTheMapWhenTaken()
        {
            Game.Round();
            SpatulaItem ladle = Take();
            Assert.Equal(1, ladle.ItemQuantity);
            Assert.Equal((0f, 0f, 0f, true), (ladle.triggerDelay, ladle.resetDelay, ladle.animationDuration, ladle.destroyWhenEmpty));
            Assert.NotNull(ladle.sprite);
            Assert.Same(ladle, Game.Player("1").Item);
            // Once taken, the ladle is parked at the origin and hidden, so it is no longer on the
            // map.
            Assert.Equal(Vector3.zero, ladle.transform.position);
            Assert.False(ladle.gameObject.activeSelf);
        }

        [Fact]
        public void UsingItBringsBackCollectedLootAroundTheUser()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            Loot[] loots = UnityEngine.Object.FindObjectsOfType<Loot>();
            Loot near = loots[0], far = loots[1];
            // The player stands 1 m from the first loot, well within the default Rayon of 8 m. The
            // second loot is collected too, but it is not the one placed beside the player.
            alice.transform.position = near.transform.position + Vector3.right;
            Game.Run("interact 1 " + near.name, "interact 1 " + far.name);
            int old = Setting<int>("ChancePourcent").Value;
            // The chance is raised to 100 % so the respawn is certain, then restored from the
            // saved value.
            Setting<int>("ChancePourcent").Value = 100;
            try
            {
                Take();
                int mark = Game.Mark;
                Game.Run("key Q", "frames 1");
                Assert.True(near.Available);
                Assert.False(far.Available);
                // The ladle is single-use, so using it empties the player's hands.
                Assert.Null(alice.Item);
                Assert.True(Game.Logged(mark, "[Spatula] 1 butin(s) réapparu(s) autour du joueur " + alice.Index + "."));
            }
            finally { Setting<int>("ChancePourcent").Value = old; }
        }

        [Fact]
        public void OnlyFeedingEnoughLootComesBackAndNearbyChestsAreRefilled()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            Loot near = UnityEngine.Object.FindObjectsOfType<Loot>()[2];
            alice.transform.position = near.transform.position + Vector3.right;
            Game.Run("interact 1 " + near.name);
            // The slot is saved before the test publishes its own chest callback, and the finally
            // puts it back.
            object chests = AppDomain.CurrentDomain.GetData("lycans.mods.loot.refillchests");
            var asked = new List<(Vector3, float, int)>();
            // The test's chest callback records each request and reports that 2 chests were
            // refilled.
            LootHooks.PublishChests((at, radius, chance) => { asked.Add((at, radius, chance)); return 2; });
            // Requiring one more than this loot's HungerValue stops it from qualifying, so 0 loot
            // returns.
            Setting<int>("NourritureMin").Value = near.HungerValue + 1;
            try
            {
                Take();
                int mark = Game.Mark;
                Game.Run("key Q", "frames 1");
                Assert.False(near.Available);
                Assert.True(Game.Logged(mark, "[Spatula] 0 butin(s) réapparu(s) autour du joueur " + alice.Index + ", 2 dans les coffres."));
                // The chest request is made with the user's position and the defaults Rayon 8 and
                // ChancePourcent 30.
                Assert.Equal((alice.transform.position, 8f, 30), asked.Single());
            }
            finally
            {
                Setting<int>("NourritureMin").Value = 0;
                AppDomain.CurrentDomain.SetData("lycans.mods.loot.refillchests", chests);
            }
        }

        [Fact]
        public void ItCannotBeUsedOutsideTheHuntNorWhileInactive()
        {
            Game.Round();
            SpatulaItem ladle = Take();
            // During a meeting, pressing Q must not use the ladle, so its quantity stays 1.
            Game.Run("state Meeting", "key Q", "frames 1");
            Assert.Equal(1, ladle.ItemQuantity);
            Game.Run("state Play");
            Setting<bool>("Active").Value = false;
            try
            {
                Game.Run("key Q", "frames 1");
                Assert.Equal(1, ladle.ItemQuantity);
                Assert.Same(ladle, Game.Player("1").Item);
            }
            finally { Setting<bool>("Active").Value = true; }
        }
    }
}
