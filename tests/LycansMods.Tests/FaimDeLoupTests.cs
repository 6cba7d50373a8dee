/*
 * Tests the Ravenous potion. While it lasts, the drinker's hunger falls by the configured multiple
 * of the game's own drain. Villager starts a fresh round and picks a villager who is not the local
 * player, so tests can compare a drinker's hunger with an untouched villager's over the same
 * frames. The last test hooks Rpc_Kill to count the deaths the mod causes on top of the game's
 * own.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.FaimDeLoupPotion;
using LycansMods.Shared;
using Xunit;

namespace LycansMods.Tests
{
    public class FaimDeLoupTests
    {
        public FaimDeLoupTests() => Game.Start();

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        /// <summary>A living villager of the round (neither wolf nor alchemist), after a fresh round.</summary>
        private static PlayerController Villager()
        {
            Game.Cure();
            Game.Round();
            // The local player is excluded, so the drinker is never the one the test runs as.
            return LycansGame.Players.First(p => p.Role == PlayerController.PlayerRole.Villager && p != PlayerController.Local);
        }

        [Fact]
        public void LoadsWithSettingsTextsAndPanel()
        {
            Assert.False(Setting<bool>("Active").Value);
            Assert.Equal(30, Setting<int>("DureeSecondes").Value);
            Assert.Equal(2f, Setting<float>("Multiplicateur").Value);
            Assert.Equal("Ravenous", Translations.Get("DUCK_EFFECT_FAIM_DE_LOUP"));
            Assert.Contains("potion:faim-de-loup", ModRegistry.AllCapabilities());
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == Plugin.Name);
            Assert.Equal("potions", section.ChapterId);
            // The empty description of the duration field leaves a trailing space in its line.
            Assert.Equal(new[] { "Durée (s) 1-120 ", "Faim (×) 1-5 La faim baisse ce nombre de fois plus vite." },
                section.Fields.Select(f => f.Label + " " + f.Min + "-" + f.Max + " " + f.Description));
            Assert.True(Game.Logged(0, "Lycans Potion Faim de loup 1.0.1 chargé (actif=False)."));
        }

        [Fact]
        public void IsDrawnOnlyWhileActiveAndDrinkingPutsItOnTheDrinker()
        {
            Assert.False(Game.Drawn("FaimDeLoupEffect"));
            Setting<bool>("Active").Value = true;
            try { Assert.True(Game.Drawn("FaimDeLoupEffect")); }
            finally { Setting<bool>("Active").Value = false; }

            PlayerController drinker = Villager();
            // The drinker is given by user name, not by index.
            Game.Drink(drinker.PlayerData.Username.ToString(), "FaimDeLoupEffect");
            FaimDeLoupEffect effect = CustomEffect.LiveInstances<FaimDeLoupEffect>().Single(e => e.EffectPlayer == drinker.Ref);
            Assert.True(CustomEffect.IsActiveFor<FaimDeLoupEffect>(drinker));
            Assert.Equal(30f, effect.duration);
            Assert.Equal(("DUCK_EFFECT_FAIM_DE_LOUP", Effect.EffectType.Negative), (effect.translateKey, effect.effectType));
            Assert.Equal(new UnityEngine.Color(0.75f, 0.4f, 0.15f), effect.color);
        }

        [Fact]
        public void HungerOfTheDrinkerFallsFasterOnlyDuringTheHunt()
        {
            PlayerController drinker = Villager();
            PlayerController other = LycansGame.Players.First(p => p != drinker && p.Role == PlayerController.PlayerRole.Villager);
            Game.Drink(drinker.PlayerData.Username.ToString(), "FaimDeLoupEffect");
            float mine = drinker.Hunger, theirs = other.Hunger;
            Game.Run("frames 50");
            // Over the same 50 frames the drinker loses twice what the other villager loses,
            // compared to four decimals: with a drop of 0.1 for him, 0.2 for the drinker.
            Assert.Equal(2f * (theirs - other.Hunger), mine - drinker.Hunger, 4);

            // Below 1 counts as 1 (no extra drain); a tick that kept hunger (no drain outside the hunt) adds nothing.
            Setting<float>("Multiplicateur").Value = 0.5f;
            try
            {
                mine = drinker.Hunger; theirs = other.Hunger;
                Game.Run("frames 50");
                // A multiplier of 0.5 gives the same drop as the other villager, not half of it.
                Assert.Equal(theirs - other.Hunger, mine - drinker.Hunger, 4);
            }
            finally { Setting<float>("Multiplicateur").Value = 2f; }
            // In a meeting the game drains no hunger, so the drinker's stays unchanged as well.
            Game.Run("state Meeting");
            mine = drinker.Hunger;
            Game.Run("frames 10");
            Assert.Equal(mine, drinker.Hunger);
        }

        [Fact]
        public void TheExtraDrainKillsOnceButAnAlchemistKeepsAQuarter()
        {
            PlayerController drinker = Villager();
            PlayerController alchemist = LycansGame.Players.First(p => p.Role == PlayerController.PlayerRole.Alchemist);
            PlayerController other = LycansGame.Players.First(p => p != drinker && p.Role == PlayerController.PlayerRole.Villager);
            PlayerController starved = LycansGame.Players.First(p => p != drinker && p != other && p.Role == PlayerController.PlayerRole.Villager);
            foreach (PlayerController p in new[] { drinker, alchemist, starved }) Game.Drink(p.PlayerData.Username.ToString(), "FaimDeLoupEffect");
            // One tick of the game's drain takes 0.02 s × 10 / 300: this much hunger outlives one tick, not two.
            float tick = 0.02f * GameManager.Instance.MaxHunger / 300f;
            // Example: with the game's tick t, 1.5 t becomes 0.5 t after the normal drain; twice
            // the drain takes 2 t and goes below zero.
            drinker.Hunger = alchemist.Hunger = other.Hunger = 1.5f * tick;
            starved.Hunger = 0.5f * tick;   // the game's own drain kills him: the mod sends no second kill
            var kills = new System.Collections.Generic.List<(PlayerController, Fusion.PlayerRef)>();
            // The hook records the victim and the killer of every kill and still calls the
            // original, so the kills go through.
            On.PlayerController.hook_Rpc_Kill recordKill = (orig, self, killer) => { kills.Add((self, killer)); orig(self, killer); };
            On.PlayerController.Rpc_Kill += recordKill;
            try { Game.Run("frames 1"); }
            finally { On.PlayerController.Rpc_Kill -= recordKill; }
            // The drinker dies exactly once, with no player as killer.
            Assert.Equal(new[] { Fusion.PlayerRef.None }, kills.Where(k => k.Item1 == drinker).Select(k => k.Item2));
            Assert.Single(kills, k => k.Item1 == starved);
            Assert.True(drinker.IsDead && starved.IsDead);
            // The same 1.5 ticks without the potion survive one tick.
            Assert.False(other.IsDead);
            Assert.False(alchemist.IsDead);
            // The alchemist drank too, yet survives with 0.25 hunger left.
            Assert.Equal(0.25f, alchemist.Hunger);
        }
    }
}
