/*
 * Tests the Second Chance potion effect. A villager who drinks it survives one wolf attack and is
 * sent to a loot spot of the current map more than 25 m away, with teleport sounds at both ends.
 * Other kinds of kill still go through. When no far loot of this map exists, the drinker is pushed
 * 15 m backward instead. Drinker() cures leftover effects, starts a round, places a villager and
 * makes them drink, and each test builds on that.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.SecondeChancePotion;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SecondeChanceTests
    {
        public SecondeChanceTests() => Game.Start();

        /// <summary>
        /// Every setting lives under the plug-in's GUID in the "Général" section.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        private static PlayerController Wolf => LycansGame.Players.First(p => p.Role == PlayerController.PlayerRole.Wolf);

        /// <summary>A fresh round; a villager stands at <paramref name="at"/> and drinks Second Chance.</summary>
        private static PlayerController Drinker(Vector3 at)
        {
            Game.Cure();
            Game.Round();
            PlayerController drinker = LycansGame.Players.First(p => p.Role == PlayerController.PlayerRole.Villager);
            drinker.transform.position = at;
            Game.Drink(drinker.PlayerData.Username.ToString(), "SecondeChanceEffect");
            return drinker;
        }

        [Fact]
        public void DefinesTheEffectDrawnOnlyWhileActive()
        {
            // By default the effect is inactive and lasts 120 s. The only config field is the
            // duration, bounded 1 to 120.
            Assert.Equal((false, 120), (Setting<bool>("Active").Value, Setting<int>("DureeSecondes").Value));
            Assert.Equal("Second Chance", Translations.Get("DUCK_EFFECT_SECONDE_CHANCE"));
            Assert.Equal("Durée (s) 1-120", ModConfigRegistry.Sections.Single(s => s.ModName == Plugin.Name).Fields.Select(f => f.Label + " " + f.Min + "-" + f.Max).Single());
            // The effect may be drawn only while Active is on; the finally turns it back off.
            Assert.False(Game.Drawn("SecondeChanceEffect"));
            Setting<bool>("Active").Value = true;
            try { Assert.True(Game.Drawn("SecondeChanceEffect")); }
            finally { Setting<bool>("Active").Value = false; }
            // Drinking still creates a live effect while Active is off. That effect must last 120
            // s, count as positive and use its gold colour.
            Drinker(Vector3.zero);
            SecondeChanceEffect effect = CustomEffect.LiveInstances<SecondeChanceEffect>().Single();
            Assert.Equal((120f, Effect.EffectType.Positive, new Color(0.95f, 0.85f, 0.35f)), (effect.duration, effect.effectType, effect.color));
            Game.Cure();
        }

        [Fact]
        public void AWolfsAttackFailsAndTheDrinkerIsSentToFarLoot()
        {
            PlayerController drinker = Drinker(new Vector3(20f, 0f, 0f));
            // Climbing is set so the test can check that the dodge also stops the climb.
            drinker.IsClimbing = true;
            // The AudioManager's children are snapshotted first, so only sounds created by the
            // dodge are compared.
            var before = AudioManager.Instance.transform.Cast<Transform>().ToList();
            int mark = Game.Mark;
            Game.Run("kill " + drinker.PlayerData.Username + " " + Wolf.PlayerData.Username);
            // After the wolf's attack the drinker must be alive, no longer climbing and without
            // the effect, so the potion is used up.
            Assert.False(drinker.IsDead || drinker.IsClimbing || CustomEffect.IsActiveFor<SecondeChanceEffect>(drinker));
            Loot spot = Object.FindObjectsOfType<Loot>().Single(l => l.transform.position == drinker.transform.position);
            // The landing spot must be a loot of this map lying more than 25 m from the starting
            // point at (20, 0, 0).
            Assert.True(spot.GetMapID() == GameManager.Instance.MapID && Vector3.Distance(spot.transform.position, new Vector3(20f, 0f, 0f)) > 25f);
            var sounds = AudioManager.Instance.transform.Cast<Transform>().Except(before).ToList();
            Assert.Contains(sounds, t => t.name == "TELEPORT_START" && t.position == new Vector3(20f, 0f, 0f));
            Assert.Contains(sounds, t => t.name == "TELEPORT_END" && t.position == spot.transform.position);
            Assert.True(Game.Logged(mark, "[SecondeChance] " + drinker.PlayerData.Username + " esquive une attaque de loup."));

            Game.Run("kill " + drinker.PlayerData.Username + " " + Wolf.PlayerData.Username);
            Assert.True(drinker.IsDead);    // one dodge per potion
        }

        [Fact]
        public void OtherKillsGoThrough()
        {
            // An empty killer means a kill with no killer named, and " hunter" means the hunter
            // kills. " none" means a wolf kills after Cure removed the effect. All three must
            // kill, so only a wolf's attack on a live effect is dodged.
            foreach (string killer in new[] { "", " hunter", " none" })
            {
                PlayerController drinker = Drinker(Vector3.zero);
                if (killer == " none") Game.Cure();
                string by = killer == " hunter" ? " " + LycansGame.Players.First(p => p.Role == PlayerController.PlayerRole.Hunter).PlayerData.Username
                    : killer == " none" ? " " + Wolf.PlayerData.Username : "";
                Game.Run("kill " + drinker.PlayerData.Username + by);
                Assert.True(drinker.IsDead, "kill" + by);
            }
        }

        [Fact]
        public void WithNoFarLootOfThisMapTheDrinkerStepsBack()
        {
            // The only added loot belongs to the next map, so it cannot be chosen even though it
            // lies 40 m away.
            var elsewhere = new GameObject("Loot of another map");
            elsewhere.transform.position = new Vector3(0f, 0f, 40f);
            elsewhere.AddComponent<Loot>().mapID = GameManager.Instance.MapID + 1;
            try
            {
                PlayerController drinker = Drinker(Vector3.zero);
                // The expected spot is 15 m behind the drinker: standing at the origin facing +z,
                // that is (0, 0, -15).
                Vector3 back = drinker.transform.position - drinker.transform.forward * 15f;
                Game.Run("kill " + drinker.PlayerData.Username + " " + Wolf.PlayerData.Username);
                Assert.Equal(back, drinker.transform.position);
            }
            finally { Object.Destroy(elsewhere); Game.Cure(); }
        }
    }
}
