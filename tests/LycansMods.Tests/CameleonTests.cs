/*
 * Tests the chameleon potion mod together with the shared rule pipelines it relies on: the
 * effect's settings, the colour swap, the priority-ordered victory and vote steps, and the shared
 * translation table. The constructor registers test-only victory and vote steps once per process,
 * because these registrations outlive any test instance. Each step does nothing until its test
 * sets _victoryOn or _voteOn, and it records what it saw in Seen. Tests switch the flags back off
 * and clear Seen in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.CameleonPotion;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace LycansMods.Tests
{
    public class CameleonTests
    {
        // The test steps below stand for other plug-ins' rules; they act only while a test turns them on.
        private static bool _stepsRegistered, _victoryOn, _voteOn;
        /// <summary>
        /// A shared log of what the enabled steps saw, in call order; tests compare it as a whole.
        /// </summary>
        private static readonly List<string> Seen = new List<string>();

        public CameleonTests()
        {
            Game.Start();
            // xUnit builds a new instance for every test, so without this guard the steps would be
            // registered again and run more than once.
            if (_stepsRegistered) return;
            _stepsRegistered = true;
            // This step has priority -20, and the victory test shows the -30 step is asked before
            // it, so lower numbers run first.
            VictoryRules.Decide(-20, "tests (second)", ctx => { if (_victoryOn) Seen.Add("second"); return _victoryOn ? VictoryDecision.Wolves : VictoryDecision.NoOpinion; });
            VictoryRules.Decide(-30, "tests (first)", ctx =>
            {
                if (!_victoryOn) return VictoryDecision.NoOpinion;
                Seen.Add($"first {ctx.FromScore} {ctx.WolvesAlive} {ctx.OthersAlive} {ctx.IsMeeting}");
                // Continue is returned only while four others are alive, and it stops the later
                // steps; otherwise NoOpinion passes the decision on.
                return ctx.OthersAlive == 4 ? VictoryDecision.Continue : VictoryDecision.NoOpinion;
            });
            // Runs before the count, at priority 1000, and gives this one voter a weight of 5
            // while enabled.
            VoteRules.Before(1000, "tests", ctx => { if (_voteOn) ctx.SetWeight(Game.Player("Chloé"), 5); });
            // Runs after the count and logs the eliminated player's username; when nobody goes
            // out, the log gets the prefix with nothing after it.
            VoteRules.After(-10, "tests", ctx => { if (_voteOn) Seen.Add("eliminated " + ctx.Eliminated?.PlayerData.Username); });
        }

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        [Fact]
        public void DefinesTheEffectDrawnWhileActiveWithColours()
        {
            Assert.Equal((false, 15), (Setting<bool>("Active").Value, Setting<int>("DureeSecondes").Value));
            Assert.Equal("Chameleon", Translations.Get("DUCK_EFFECT_CAMELEON"));
            Assert.Equal("Durée (s) 1-120", ModConfigRegistry.Sections.Single(s => s.ModName == Plugin.Name).Fields.Select(f => f.Label + " " + f.Min + "-" + f.Max).Single());
            Assert.False(Game.Drawn("CameleonEffect"));
            // Active is switched on and checked together with PlayerColors being available.
            Setting<bool>("Active").Value = true;
            try { Assert.True(PlayerColors.IsAvailable && Game.Drawn("CameleonEffect")); }
            finally { Setting<bool>("Active").Value = false; }
            Game.Drink("Bruno", "CameleonEffect");
            CameleonEffect effect = CustomEffect.LiveInstances<CameleonEffect>().Single();
            Assert.Equal((15f, Effect.EffectType.Neutral, new Color(0.42f, 0.78f, 0.35f)), (effect.duration, effect.effectType, effect.color));
            Assert.True(CustomEffect.IsActiveFor<CameleonEffect>(Game.Player("Bruno")));
            Game.Cure();
            Assert.False(CustomEffect.IsActiveFor<CameleonEffect>(Game.Player("Bruno")));
            Assert.Empty(CustomEffect.LiveInstances<CameleonEffect>());
        }

        [Fact]
        public void TheDrinkerWearsAnotherLivingPlayersColourWhileItLasts()
        {
            Game.Cure();
            Game.Round();
            PlayerController bruno = Game.Player("Bruno");
            int own = PlayerColors.Get(bruno);
            Game.Drink("Bruno", "CameleonEffect");
            Assert.NotEqual(own, PlayerColors.Get(bruno));
            // The borrowed colour must differ from the drinker's own and belong to some other
            // player.
            Assert.Contains(PlayerColors.Get(bruno), LycansGame.Players.Where(p => p != bruno).Select(PlayerColors.Get));
            Game.Cure();
            Assert.Equal(own, PlayerColors.Get(bruno));

            // Nobody else alive: no colour to borrow.
            Game.Run("state Pregame");
            // In Pregame every other player is killed with PlayerRef.None as the source, leaving
            // the drinker alone.
            foreach (PlayerController p in LycansGame.Players.Where(p => p != bruno)) p.Rpc_Kill(Fusion.PlayerRef.None);
            Game.Drink("Bruno", "CameleonEffect");
            Assert.Equal(own, PlayerColors.Get(bruno));
            Game.Cure();
            // A new round brings the players back for later tests.
            Game.Round();
        }

        [Fact]
        public void VictoryStepsDecideByPriorityTheFirstOpinionWinning()
        {
            Game.Cure();
            Game.Round();
            // Only non-wolves are taken, so each kill lowers OthersAlive by one.
            PlayerController[] villagers = LycansGame.Players.Where(p => p.Role != PlayerController.PlayerRole.Wolf).ToArray();
            _victoryOn = true;
            try
            {
                Game.Run("kill " + villagers[0].PlayerData.Username);
                Assert.Equal(new[] { "first False 1 4 False" }, Seen);   // "Continue": the game goes on, later steps unasked
                Assert.False(GameManager.Instance.IsFinished);
                Seen.Clear();
                Game.Run("kill " + villagers[1].PlayerData.Username);
                // With three others alive the first step passes, so the second decides a wolf win
                // and the game ends.
                Assert.Equal(new[] { "first False 1 3 False", "second" }, Seen);
                Assert.True(GameManager.Instance.IsFinished && GameManager.Instance.WolfWin);
            }
            finally { _victoryOn = false; Seen.Clear(); }
        }

        [Fact]
        public void VoteStepsWeighVotersAndSeeWhoIsOut()
        {
            Game.Cure();
            Game.Round();
            Game.Run("state Meeting");
            _voteOn = true;
            try
            {
                // Chloé's vote weighs 5 (set last, after a mayor's 2): David, her choice, goes out before Emma and Félix (two voters each).
                Game.Run("vote Chloé David", "vote Alice Emma", "vote Bruno Emma", "vote David Félix", "vote Emma Félix", "vote Félix Alice");
                Assert.Equal(new[] { "eliminated David" }, Seen);
                Assert.True(Game.Player("David").IsDead && !Game.Player("Emma").IsDead);
            }
            finally { _voteOn = false; Seen.Clear(); }
        }

        [Fact]
        public void TranslationsShareOneTableAndFollowTheLanguage()
        {
            // The shared table sits in one AppDomain slot; each key maps to six strings in a fixed
            // language order.
            var entries = (Dictionary<string, string[]>)AppDomain.CurrentDomain.GetData("lycans.mods.translations.entries6");
            Assert.Equal(new[] { "Caméléon", "Chameleon", "Chamäleon", "Camaleón", "Bukalemun", "Camaleonte" }, entries["DUCK_EFFECT_CAMELEON"]);
            Assert.Contains("DUCK_EFFECT_BRUME", entries.Keys);
            var table = LocalizationSettings.StringDatabase.GetTable("UI Text", null);
            Locale locale = LocalizationSettings.SelectedLocale;
            try
            {
                // SetLanguage stores the choice in the core config's Langue entry, and the UI
                // table follows it.
                Translations.SetLanguage("it");
                Assert.Equal("it", Game.Config<string>("lycans.core", "Général", "Langue").Value);
                Assert.Equal(("Camaleonte", "Camaleonte"), (Translations.Get("DUCK_EFFECT_CAMELEON"), table.GetEntry("DUCK_EFFECT_CAMELEON").Value));
                // Text returns its second argument when one is given and otherwise falls back to
                // the first.
                Assert.Equal(("b", "a"), (Translations.Text("a", "b"), Translations.Text("a", null)));
                Translations.SetLanguage("auto");
                // On auto the table follows Unity's selected locale, so French gives the French
                // entry.
                LocalizationSettings.SelectedLocale = Locale.CreateLocale("fr");
                Assert.Equal("Caméléon", table.GetEntry("DUCK_EFFECT_CAMELEON").Value);
            }
            finally
            {
                LocalizationSettings.SelectedLocale = locale;
                Translations.SetLanguage("auto");
            }
            // With the original locale restored, the entry reads Chameleon again.
            Assert.Equal("Chameleon", table.GetEntry("DUCK_EFFECT_CAMELEON").Value);
        }
    }
}
