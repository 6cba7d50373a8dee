/*
 * Tests the shared framework: scale, vote, victory and target-range rules, the hook pipeline,
 * translations, the AppDomain hooks other mods publish, skins and the bounds of the config panel.
 * The rule steps are registered once, in the static constructor, and read static fields. They do
 * nothing until a test sets _target, _votes or _judging, and each test resets those fields in a
 * finally block so the steps fall silent again. Tests that read Seen clear it first, because every
 * step in every test appends to the same list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LycansMods.Shared;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using Xunit;

namespace LycansMods.Tests
{
    /// <summary>The framework's own jobs and the rules they rest on.</summary>
    public class FrameworkTests
    {
        /// <summary>
        /// Every step below is registered under this owner name.
        /// </summary>
        private const string Owner = "tests (framework)";
        /// <summary>
        /// The only player the scale, range and offer steps act on; while it is null those steps
        /// give neutral results.
        /// </summary>
        private static PlayerController _target;
        /// <summary>
        /// Scale factors for _target; at 1 they leave the scale unchanged.
        /// </summary>
        private static float _first = 1f, _second = 1f;
        private static bool _votes, _cancel, _judging;
        private static VictoryDecision _decision;
        /// <summary>
        /// Steps append here in the order they run, so a test can check both the order and which
        /// steps were skipped.
        /// </summary>
        private static readonly List<string> Seen = new List<string>();

        static FrameworkTests()
        {
            // Priority -60 runs before the -50 factor. Only this registration passes the trailing
            // true, which the scale test relies on to make a change instant.
            PlayerScaleRules.Factor(-60, Owner, p => p == _target ? _first : 1f, true);
            PlayerScaleRules.Factor(-50, Owner, p => p == _target ? _second : 1f);
            // At -1000 this is the first Before step. It records the weight of player "1" and then
            // sets it to 5. Because the vote test sees "weight 1" in both meetings, weights start
            // fresh each meeting.
            VoteRules.Before(-1000, Owner, ctx => { if (_votes) { Seen.Add("weight " + ctx.GetWeight(Game.Player("1"))); ctx.SetWeight(Game.Player("1"), 5); } });
            // At 900 it cancels the vote when _cancel is set, so the 910 Before step must not run.
            VoteRules.Before(900, Owner, ctx => { if (_votes && _cancel) ctx.Cancel = true; });
            VoteRules.Before(910, Owner, ctx => { if (_votes) Seen.Add("later"); });
            // After steps still run on a cancelled vote; Eliminated is then null, so the entry
            // reads "after " with nothing after it.
            VoteRules.After(910, Owner, ctx => { if (_votes) Seen.Add("after " + ctx.Eliminated?.PlayerData.Username); });
            VictoryRules.Decide(-1000, Owner, ctx =>
            {
                // Records the context each victory check receives, so the test can compare it with
                // its own counts.
                if (_judging) Seen.Add($"{ctx.FromScore} {ctx.WolvesAlive} {ctx.OthersAlive} {ctx.IsMeeting} {ctx.Score}/{ctx.MaxScore}");
                return VictoryDecision.NoOpinion;
            });
            // Sits between the recorder and the "later" step. Any answer other than NoOpinion has
            // to stop the -980 step.
            VictoryRules.Decide(-990, Owner, ctx => _judging ? _decision : VictoryDecision.NoOpinion);
            VictoryRules.Decide(-980, Owner, ctx => { if (_judging) Seen.Add("later"); return VictoryDecision.NoOpinion; });
            // Range steps chain by priority. Starting from 1.5, this one adds 1 (2.5) and the -50
            // step doubles that to 5, so the reach test expects 4.9 to be in range and exactly 5
            // to be out.
            PlayerTargetRules.AdjustRange(-60, Owner, ctx => { if (ctx.Target == _target) { Seen.Add("range " + ctx.Range); ctx.Range += 1f; } });
            PlayerTargetRules.AdjustRange(-50, Owner, ctx => { if (ctx.Target == _target) ctx.Range *= 2f; });
            // An offer that returns true stops later offers. Returning false when out of range
            // lets the -50 step run and record "later".
            PlayerTargetRules.Offer(-60, Owner, ctx => { if (ctx.Target == _target) Seen.Add("in range " + ctx.InRange); return ctx.Target == _target && ctx.InRange; });
            PlayerTargetRules.Offer(-50, Owner, ctx => { if (ctx.Target == _target) Seen.Add("later"); return false; });
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from Game.Start.
        /// </summary>
        public FrameworkTests() => Game.Start();

        /// <summary>Runs the body with these AppDomain keys empty (no mod published them), then puts them back.</summary>
        private static void Unpublished(Action body, params string[] keys)
        {
            // Saves the values first. The finally block then puts them back even when an assertion
            // throws, so later tests still see the hooks that the mods published.
            object[] kept = keys.Select(AppDomain.CurrentDomain.GetData).ToArray();
            try
            {
                foreach (string key in keys) AppDomain.CurrentDomain.SetData(key, null);
                body();
            }
            finally { for (int i = 0; i < keys.Length; i++) AppDomain.CurrentDomain.SetData(keys[i], kept[i]); }
        }

        [Fact]
        public void TranslationsFollowTheLanguageIntoTheGamesTable()
        {
            // Saves the chosen language, the game locale and the table, so the finally block can
            // restore the first two.
            string choice = Translations.Choice;
            Locale locale = LocalizationSettings.SelectedLocale;
            StringTable table = LocalizationSettings.StringDatabase.GetTable("UI Text");
            try
            {
                // Choosing a language also writes it to the core mod's Langue setting.
                Translations.SetLanguage("de");
                Assert.Equal("de", Game.Config<string>("lycans.core", "Général", "Langue").Value);
                // The French, English and German texts are given and the last three are null or
                // empty; "it" takes the last slot, in the cycle order the book test shows.
                Translations.Add("TESTS_HELLO", "Bonjour", "Hello", "Hallo", null, null, "");
                Assert.Equal("Hallo", table.GetEntry("TESTS_HELLO").Value);
                // Italian has an empty text, so Get and the game's table both fall back to
                // English.
                Translations.SetLanguage("it");
                Assert.Equal("Hello", Translations.Get("TESTS_HELLO"));
                Assert.Equal("Hello", table.GetEntry("TESTS_HELLO").Value);
                // With an empty second text, Text gives back the first one.
                Assert.Equal("Bonjour", Translations.Text("Bonjour", ""));
                // An unknown key comes back unchanged.
                Assert.Equal("TESTS_NONE", Translations.Get("TESTS_NONE"));

                // « auto » : the game's French, else the system's language.
                Translations.SetLanguage(null);
                // A null choice is stored and shown as "auto".
                Assert.Equal("auto", Translations.Choice);
                LocalizationSettings.SelectedLocale = Locale.CreateLocale("fr");
                Assert.Equal("Bonjour", table.GetEntry("TESTS_HELLO").Value);
                // With the game in German rather than French, "auto" follows the system language,
                // so Turkish gives "tr".
                LocalizationSettings.SelectedLocale = Locale.CreateLocale("de");
                Application.systemLanguage = SystemLanguage.Turkish;
                Assert.Equal("tr", Translations.Language);
            }
            finally
            {
                Application.systemLanguage = SystemLanguage.English;
                LocalizationSettings.SelectedLocale = locale;
                Translations.SetLanguage(choice);
            }
        }

        [Fact]
        public void HooksGiveNeutralValuesUntilAModPublishes()
        {
            Unpublished(() =>
            {
                // With nothing published, Current reads -1 and Force and ForceNext do nothing, so
                // forced is still 0 when the mod publishes.
                Assert.Equal(-1, WeatherHooks.Current);
                WeatherHooks.Force(3);
                WeatherHooks.ForceNext(3);
                int forced = 0;
                // Once published, ForceNext goes to the third delegate, so ForceNext(4) leaves
                // forced at -4 and Current reads 7.
                WeatherHooks.Publish(() => 7, id => forced = id, id => forced = -id);
                WeatherHooks.ForceNext(4);
                Assert.Equal((7, -4), (WeatherHooks.Current, forced));
            }, "lycans.weather.current", "lycans.weather.force", "lycans.weather.forceNext");

            // Register appends a Hashtable to the shared registry. The test removes that entry
            // again so the list does not grow from run to run.
            WeatherHooks.Register(99, "tests", "Tests", 1, true, () => 5, new Dictionary<string, float>());
            var entry = (Hashtable)WeatherHooks.Registry()[WeatherHooks.Registry().Count - 1];
            WeatherHooks.Registry().Remove(entry);
            Assert.Equal((99, "Tests", true), ((int)entry["id"], (string)entry["label"], (bool)entry["nightOnly"]));

            Unpublished(() =>
            {
                // The neutral season values are -1, weight 1, no temperature offset, a clear grass
                // colour and a white light tint.
                Assert.Equal((-1, 1f, 0f, Color.clear, Color.white), (SeasonHooks.Current, SeasonHooks.WeatherWeight(2), SeasonHooks.TemperatureOffset, SeasonHooks.Grass, SeasonHooks.LightTint));
                SeasonHooks.Publish(() => 2, id => id - 5f, () => -3f, () => Color.green, () => Color.red);
                // The published weight is id - 5, so id 2 gives -3, which reads back as 0, and id
                // 14 gives 9.
                Assert.Equal((2, 0f, 9f, -3f, Color.red), (SeasonHooks.Current, SeasonHooks.WeatherWeight(2), SeasonHooks.WeatherWeight(14), SeasonHooks.TemperatureOffset, SeasonHooks.LightTint));
            }, "lycans.season.current", "lycans.season.weatherWeight", "lycans.season.temperature", "lycans.season.grass", "lycans.season.light",
               "lycans.season.override.lycans.season.current");
            Assert.Equal("Halloween", SeasonHooks.Labels[SeasonHooks.Halloween]);

            PlayerController alice = Game.Player("1");
            Unpublished(() =>
            {
                // The neutral role values are not silent, damage 30, factors of 1, no portal (-1)
                // and a zero position. RepairPortal then does nothing.
                Assert.Equal((false, 30, 1f, 1f, -1, Vector3.zero), (RoleHooks.IsSilentSaboteur(alice), RoleHooks.SaboteurDamage,
                    RoleHooks.BuildSpeed(alice), RoleHooks.BarricadeHpFactor(alice), RoleHooks.DamagedPortalNear(alice), RoleHooks.PortalPosition(1)));
                RoleHooks.RepairPortal(1);
                int repaired = -1;
                RoleHooks.PublishSaboteur(p => p == alice, () => 45);
                // The build speed is published as 0 but reads back as 0.1 below, so BuildSpeed
                // never falls under 0.1.
                RoleHooks.PublishCarpenter(p => 0f, p => 2f);
                RoleHooks.PublishPortals(p => 1, i => Vector3.one * i, i => repaired = i);
                // After the portals are published, the repair reaches the delegate and repaired
                // becomes 1.
                RoleHooks.RepairPortal(1);
                Assert.Equal((true, 45, 0.1f, 2f, 1, Vector3.one, 1), (RoleHooks.IsSilentSaboteur(alice), RoleHooks.SaboteurDamage,
                    RoleHooks.BuildSpeed(alice), RoleHooks.BarricadeHpFactor(alice), RoleHooks.DamagedPortalNear(alice), RoleHooks.PortalPosition(1), repaired));
            }, "lycans.roles.saboteur.silent", "lycans.roles.saboteur.damage", "lycans.roles.carpenter.speed", "lycans.roles.carpenter.hp",
               "lycans.roles.saboteur.portalNear", "lycans.roles.saboteur.portalPos", "lycans.roles.saboteur.repair");
        }

        [Fact]
        public void SkinsAreSharedSortedAndPosedWithThePlayer()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            var posed = new List<int>();
            // "tests-b" and "Tests-a" differ in case so that the ordinal sort can be checked:
            // "Tests-a" comes first because an uppercase T sorts before a lowercase one.
            PlayerSkins.Register("tests-b", "B", false, null, null, null, i => { posed.Add(i); return null; });
            PlayerSkins.Register("Tests-a", "A", true, null, null, null, i => null);
            PlayerSkins.RegisterCalibration("tests-b", i => Vector3.one, null, null, null, null, null, null);
            try
            {
                List<string> keys = PlayerSkins.Definitions().Keys.ToList();
                Assert.Equal(keys.OrderBy(k => k, StringComparer.Ordinal), keys);
                // The definitions are the very object stored under the AppDomain key, so every mod
                // shares one dictionary.
                Assert.Same(PlayerSkins.Definitions(), AppDomain.CurrentDomain.GetData("lycans.mods.skins.definitions"));
                Assert.Equal(8, PlayerSkins.Calibrations()["tests-b"].Length);
                // Registering a skin also adds an animator under "skin." plus its key.
                Assert.Null(CustomAnimations.Animators()["skin.tests-b"](null));
                CustomAnimations.Play(alice, "punching");
                // Two frames let the animation call the skin's pose delegate with alice's index.
                Game.Run("frames 2");
                Assert.Contains(alice.Index, posed);
            }
            finally
            {
                // These dictionaries are shared and static, so the test entries are removed to
                // keep other tests from seeing them.
                foreach (string key in new[] { "tests-b", "Tests-a" })
                {
                    PlayerSkins.Definitions().Remove(key);
                    CustomAnimations.Animators().Remove("skin." + key);
                }
                PlayerSkins.Calibrations().Remove("tests-b");
            }
        }

        [Fact]
        public void ScaleFactorsMultiplyAndOnlyAChangingInstantStepIsInstant()
        {
            // The per-player state that Run keeps from one call to the next, which is what lets it
            // tell whether a factor changed.
            IDictionary<string, object> data = PlayerScaleRules.NewData();
            _target = Game.Player("Félix");
            try
            {
                (_first, _second) = (0.5f, 3f);
                // The factors multiply: 0.5 × 3 = 1.5.
                Assert.Equal((1.5f, true), (PlayerScaleRules.Run(data, _target, out bool instant), instant));
                (_first, _second) = (1f, 2f);
                Assert.Equal((2f, false), (PlayerScaleRules.Run(data, _target, out instant), instant));
                // For a player other than _target both factors are 1, so the scale is 1 and
                // nothing is instant.
                Assert.Equal((1f, false), (PlayerScaleRules.Run(data, Game.Player("1"), out instant), instant));
            }
            finally { _target = null; (_first, _second) = (1f, 1f); }
        }

        [Fact]
        public void VoteStepsSeeFreshWeightsTheEliminatedAndMayCancel()
        {
            // Five players vote for Bruno and Bruno skips.
            string[] votes = { "state Meeting", "vote Alice Bruno", "vote Chloé Bruno", "vote David Bruno", "vote Emma Bruno", "vote Félix Bruno", "vote Bruno skip" };
            Seen.Clear();
            _votes = true;
            try
            {
                Game.Round();
                Game.Run(votes);
                // A new round before the second meeting, so the weight of 5 and Bruno's
                // elimination do not carry over.
                Game.Round();
                _cancel = true;
                Game.Run(votes);
            }
            finally { _votes = _cancel = false; }
            // The step that cancels ends the meeting itself.
            Game.Run("state Play");
            // The first meeting records its weight, "later" and the eliminated Bruno. The
            // cancelled meeting records the fresh weight of 1 and an empty name, and no "later".
            Assert.Equal(new[] { "weight 1", "later", "after Bruno", "weight 1", "after " }, Seen);
            Assert.False(Game.Player("Bruno").IsDead);
        }

        [Fact]
        public void TheFirstVictoryOpinionDecidesAndStopsTheLaterOnes()
        {
            Game.Round();
            GameManager game = GameManager.Instance;
            List<PlayerController> villagers = LycansGame.Players.Where(p => p.Role == PlayerController.PlayerRole.Villager).ToList();
            // The counts are taken before any kill. The expected "others" already leaves out the
            // first villager killed, and the second kill lowers it by one more.
            int wolves = LycansGame.Players.Count(p => p.Role == PlayerController.PlayerRole.Wolf), others = LycansGame.Players.Count - wolves - 1;
            Seen.Clear();
            _judging = true;
            try
            {
                _decision = VictoryDecision.Continue;
                Game.Run("kill " + villagers[0].PlayerData.Username);
                _decision = VictoryDecision.NoOpinion;
                // The second kill happens during a meeting, so IsMeeting is True. NoOpinion lets
                // the "later" step run.
                Game.Run("state Meeting", "kill " + villagers[1].PlayerData.Username);
            }
            finally { _judging = false; }
            string score = game.Score + "/" + game.MaxScore;
            Assert.Equal(new[] { $"False {wolves} {others} False {score}", $"False {wolves} {others - 1} True {score}", "later" }, Seen);
            // Neither check ended the game: Continue was chosen first, and after that no step gave
            // an opinion.
            Assert.False(game.IsFinished);
            // Called directly with every test step silent, Run gives 0.
            Assert.Equal(0, VictoryRules.Run(false, 1, 3));
        }

        [Fact]
        public void PlayerReachStartsAt1_5AndStepsRunInPriorityOrder()
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            _target = Game.Player("Bruno");
            Seen.Clear();
            try
            {
                // The range comes to 5, so 4.9 makes Bruno the target and 5 clears it.
                alice.UpdateRayCast(_target.gameObject, 4.9f);
                Assert.Same(_target.gameObject, alice._targetObject);
                alice.UpdateRayCast(_target.gameObject, 5f);
                Assert.Null(alice._targetObject);
            }
            finally { _target = null; }
            Assert.Equal(new[] { "range 1.5", "in range True", "range 1.5", "in range False", "later" }, Seen);
        }

        [Fact]
        public void PipelineStepsRunByPriorityAndACancelStopsOnlyTheBeforeSteps()
        {
            const string method = "tests.pipeline";
            var ran = new List<string>();
            // b and a are both at priority 20; b, registered first, runs first and is named in the
            // conflict message.
            HookPipeline.Register(method, 20, "b", HookPhase.Before, d => ran.Add("b20"));
            HookPipeline.Register(method, 10, "a", HookPhase.Before, d => ran.Add("a10"));
            HookPipeline.Register(method, 20, "a", HookPhase.Before, d => ran.Add("a20"));
            // The step at 15 throws. The pipeline logs it and carries on with the next step.
            HookPipeline.Register(method, 15, "a", HookPhase.Before, d => throw new InvalidOperationException("boom"));
            // Step 30 cancels only when the data holds "stop", so the step at 40 runs in the first
            // pass and is skipped in the second.
            HookPipeline.Register(method, 30, "a", HookPhase.Before, d => d["cancel"] = HookPipeline.Box(d.ContainsKey("stop")));
            HookPipeline.Register(method, 40, "a", HookPhase.Before, d => ran.Add("a40"));
            HookPipeline.Register(method, 0, "a", HookPhase.After, d => ran.Add("after"));
            int mark = Game.Mark;

            Assert.False(HookPipeline.RunBefore(method, new Dictionary<string, object>()));
            var data = new Dictionary<string, object> { ["stop"] = true };
            Assert.True(HookPipeline.RunBefore(method, data));
            // After steps still run once the Before steps have been cancelled.
            HookPipeline.RunAfter(method, data);

            Assert.Equal("a10 b20 a20 a40 a10 b20 a20 after", string.Join(" ", ran));
            Assert.Contains(HookPipeline.ConflictMessages, m => m.Contains(method + " (avant, priorité 20) : b / a"));
            // The failing step runs in both passes but is logged only once.
            Assert.Single(Game.Since(mark), l => l.Contains("[HookPipeline] " + method + " : étape de « a » en erreur"));
        }

        [Fact]
        public void PanelSettersKeepValuesWithinTheirBounds()
        {
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == LycansMod.SpatulaItem.Plugin.Name);
            var radius = Game.Config<float>(LycansMod.SpatulaItem.Plugin.Guid, "Général", "Rayon");
            var chance = Game.Config<int>(LycansMod.SpatulaItem.Plugin.Guid, "Général", "ChancePourcent");
            try
            {
                // Rayon is held between 1 and 30 and ChancePourcent from 0 upward, and 42.6 rounds
                // to 43.
                section.Fields[0].SetRaw(50f);
                section.Fields[1].SetRaw(-5f);
                Assert.Equal((30f, 0), (radius.Value, chance.Value));
                section.Fields[0].SetRaw(0.2f);
                section.Fields[1].SetRaw(42.6f);
                Assert.Equal((1f, 43), (radius.Value, chance.Value));
                Assert.Equal("43", section.Fields[1].Format(section.Fields[1].GetRaw()));
            }
            finally { radius.Value = 8f; chance.Value = 30; }
        }
    }
}
