/*
 * Drives the achievements mod through the simulated game of the shared Game helper. xUnit builds a
 * new instance for each test, so Game.Start runs before every one. Each test then sends key,
 * click, state and frame commands, admin buttons or network requests, and checks logged lines,
 * created objects, config values and the saved profile. Saved reads counters straight from the
 * profile's JSON file, so it sees only what reached disk, while Registry.Profile gives the counts
 * held in memory. The one test that turns a setting off restores it in finally, because later
 * tests read the same config.
 */
using System.IO;
using System.Linq;
using LycansMod.AchievementsMod;
using LycansMods.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class AchievementsTests
    {
        public AchievementsTests() => Game.Start();

        private static PlayerController Local => Game.Player("1");
        private static PlayerController Bruno => Game.Player("Bruno");
        /// <summary>
        /// A counter missing from the file casts to a null long and so counts as 0.
        /// </summary>
        private static long Saved(string key) => (long?)JObject.Parse(File.ReadAllText(Profile.FilePath))["counters"][key] ?? 0;
        /// <summary>
        /// ProfileState sits on the hub's carrier object and holds each player's profile as a row
        /// of words, read and written by player index and word number.
        /// </summary>
        private static ProfileState Share => ModNetworkHub.Carrier.GetComponent<ProfileState>();
        private static bool Shows(string key) => Game.Config<bool>(Plugin.Guid, "Notifications", key).Value;

        [Fact]
        public void LoadsWithItsSettingsAndTheCatalogueOfLoadedMods()
        {
            Assert.Equal((KeyCode.F4, true, true, true, 0.7f), (Game.Config<KeyCode>(Plugin.Guid, "Général", "Touche").Value,
                Shows("Son"), Shows("Cartes"), Shows("Récapitulatif"), Game.Config<float>(Plugin.Guid, "Notifications", "Volume").Value));
            Assert.True(Game.Logged(0, "Lycans Achievements 1.0.0 chargé (F4) : "));
            Assert.True(Registry.IsVisible(Registry.ById["n_slayer"]));     // lycans.necromancer loaded
            Assert.False(Registry.IsVisible(Registry.ById["blood_moon"]));  // lycans.blood-moon is not
        }

        [Fact]
        public void HotkeyOpensTheGrimoireAndEscapeClosesIt()
        {
            Game.Run("key F4");
            Assert.NotNull(GameObject.Find("LycansAchievementsView"));
            Assert.True(CursorControl.AnyPanelOpen);
            Game.Run("click Statistiques");
            Assert.Contains(Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(), t => t.text == "Parties jouées");

            // The extra frame lets the close take effect before the view and cursor are checked.
            Game.Run("key Escape", "frames 1");
            Assert.Null(GameObject.Find("LycansAchievementsView"));
            Assert.False(CursorControl.AnyPanelOpen);
        }

        [Fact]
        public void AdminShowsZonesPreviewsToastsAndCommitsTheGame()
        {
            // Zones are read from this file under the plugin's Assets folder; the folder may not
            // exist yet, hence CreateDirectory.
            string file = Path.Combine(BepInEx.Paths.PluginPath, "Assets", "achievements", "zones.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{ \"zones\": [ { \"id\": \"gate\", \"x\": 10, \"y\": 0, \"z\": 10 } ] }");
            // Reload first so the new file is read, then show: each zone appears as an object
            // named after its id.
            Game.Admin("Recharger les zones", "Afficher / masquer les zones");
            Assert.NotNull(GameObject.Find("Zone gate"));
            Game.Admin("Afficher / masquer les zones");
            Assert.Null(GameObject.Find("Zone gate"));

            Game.Admin("Tester les notifications");                // one per rarity and a challenge
            // The recap line counts the five test toasts.
            Assert.Contains(Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(), t => t.text.StartsWith("5 débloqués"));

            // A round must be running for the test commit; once it is done InGame is false and the
            // save is logged after the mark.
            Game.Round();
            int mark = Game.Mark;
            Game.Admin("Valider la partie (test)");
            Assert.False(Registry.InGame);
            Assert.True(Game.Logged(mark, "Partie enregistrée : "));
        }

        [Fact]
        public void AGameIsSavedAtItsEndAndForgottenWhenLeftMidway()
        {
            Game.Round();
            long before = Registry.Profile.Get("doors_used");
            // Increments made during a game stay pending; going back to Pregame before the End
            // drops them, so the profile count is unchanged.
            Achievements.Increment("doors_used", 3);
            int mark = Game.Mark;
            Game.Run("state Pregame");
            Assert.True(Game.Logged(mark, "Partie non terminée"));
            Assert.Equal(before, Registry.Profile.Get("doors_used"));

            Game.Round();
            Achievements.Increment("doors_used", 3);
            Game.Run("frames 300");
            Assert.Equal(before, Saved("doors_used"));          // never written in a game
            Game.Run("state End");
            Assert.True(Game.Logged(mark, "Partie enregistrée : "));
            Assert.Equal(before + 3, Saved("doors_used"));
            // The save goes through a .tmp file, which must be gone once it is done.
            Assert.False(File.Exists(Profile.FilePath + ".tmp"));

            Achievements.Increment("doors_used");              // out of a game: at most every 5 s
            // 50 frames fall short of the 5 s interval and the further 250 pass it, so the single
            // increment reaches the file only then.
            Game.Run("frames 50");
            Assert.Equal(before + 3, Saved("doors_used"));
            Game.Run("frames 250");
            Assert.Equal(before + 4, Saved("doors_used"));
        }

        [Fact]
        public void AnUnreadableProfileIsKeptAsideForANewOne()
        {
            // Invalid JSON: loading gives an empty profile instead of failing, and the broken text
            // survives in a .bak file after the next save.
            File.WriteAllText(Profile.FilePath, "{ broken");
            Profile fresh = Profile.Load();
            Registry.Profile.Save();
            Assert.Empty(fresh.Counters);
            Assert.Equal("{ broken", File.ReadAllText(Profile.FilePath + ".bak"));
        }

        [Fact]
        public void LocalEventsCountAndTheHostCreditsLootToItsTaker()
        {
            Game.Round();
            // Neither the local player nor a wolf, so that the kill counts for the local killer.
            PlayerController victim = LycansGame.Players.First(p => p != Local && p.Role != PlayerController.PlayerRole.Wolf);
            long kills = Registry.Profile.Get("kills_total"), loots = Registry.Profile.Get("loots_picked");
            // The victim is killed by player 1, the local one; Bruno then takes loot 3 and the
            // local player takes loot 2.
            Game.Run("kill " + victim.PlayerData.Username + " 1", "interact Bruno Loot 3", "interact 1 Loot 2");
            Assert.Equal(kills + 1, Registry.Profile.Get("kills_total"));
            Assert.Equal(loots + 1, Registry.Profile.Get("loots_picked"));   // Bruno's loot is his own
        }

        [Fact]
        public void TheEndDecidesTheWinnerSoloWinnersFirst()
        {
            Game.Round();
            // Bruno is recorded as the only solo winner before the end, and that outranks the team
            // result: the local game is logged as lost and the win streak falls to 0.
            Achievements.SetSoloWinners(new[] { Bruno.Index });
            int mark = Game.Mark;
            GameManager.Rpc_EndGame(GameManager.Instance.Runner, true);
            Assert.True(Game.Logged(mark, "Fin de partie : loups ; perdue ("));
            Assert.Equal(0, Registry.Profile.Get("win_streak"));
        }

        [Fact]
        public void UnlocksWaitForTheEndThenShowCardsSoundAndRecap()
        {
            Game.Round();
            // A rare, non-challenge, base-game achievement that is visible and still locked, so
            // that its unlock can be watched.
            Def d = Registry.Defs.First(x => x.Rarity == Rarity.Rare && !x.IsChallenge && x.Mod == null && Registry.IsVisible(x) && !Registry.IsUnlocked(x));
            // During a game the unlock is only queued; it lands at the End state.
            Achievements.Unlock(d.Id);
            Assert.False(Registry.IsUnlocked(d));
            Game.Run("state End");
            Assert.True(Registry.IsUnlocked(d));

            Transform toasts = GameObject.Find("LycansAchievementsToasts").transform;
            // Cards come in over several frames, so frames run one at a time, up to 1000, until a
            // Toast shows the achievement's name.
            for (int i = 0; i < 1000 && !toasts.Cast<Transform>().Any(t => t.name == "Toast" && t.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Any(x => x.text == d.Name)); i++)
                Game.Run("frames 1");
            // At most four cards are on screen at once.
            Assert.InRange(toasts.Cast<Transform>().Count(t => t.name == "Toast"), 1, 4);
            // The rare sound plays at the Volume setting's default of 0.7.
            Assert.Contains(AudioManager.Instance.GetComponentsInChildren<AudioSource>(), s => s.name == "ACH_RARE" && s.volume == 0.7f);
            // The recap card is shown too, with its title.
            Assert.Contains(toasts.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text == "Hauts faits de la partie");
        }

        [Fact]
        public void WithoutCardsNoToastIsShown()
        {
            var cards = Game.Config<bool>(Plugin.Guid, "Notifications", "Cartes");
            Game.Run("frames 600");
            // With cards off, unlocks at the End create no Toast; finally turns them back on for
            // the other tests.
            cards.Value = false;
            try
            {
                Game.Round();
                Achievements.Unlock(Registry.Defs.First(x => !x.IsChallenge && x.Mod == null && !Registry.IsUnlocked(x)).Id);
                Game.Run("state End", "frames 2");
                Assert.DoesNotContain(GameObject.Find("LycansAchievementsToasts").transform.Cast<Transform>(), t => t.name == "Toast");
            }
            finally { cards.Value = true; }
        }

        [Fact]
        public void ProfilesAreSharedWordByWordAndShownFromTheirRow()
        {
            Game.Run("frames 40");
            // Within 40 frames the local player's own row is filled, so word 0 is not zero.
            Assert.NotEqual(0, Share.Get(Local.Index, 0));
            // A profileword request carries word 5 of Bruno's row in two 16-bit halves, x the low
            // one and y the high one: 0x1234 and 0x5678 give 0x56781234.
            ActionRequests.Request("ach.profileword", Bruno, 5, new Vector3(0x1234, 0x5678, 0));
            Assert.Equal(0x56781234, Share.Get(Bruno.Index, 5));

            // With every word of the local row copied into Bruno's row, Show must decode the same
            // unlocks as the local profile; Shown.Mine then goes back to the local view.
            for (int w = 0; w < ProfileState.Per; w++) Share.Set(Bruno.Index, w, Share.Get(Local.Index, w));
            Assert.True(ProfileShare.Show(Bruno.Index, "Bruno"));
            Assert.Equal(Registry.Profile.Unlocked.Keys.OrderBy(k => k), Shown.Remote.Unlocked.Keys.OrderBy(k => k));
            Shown.Mine();

            Share.Set(11, 0, 42);                                  // nobody has index 11
            Game.Run("frames 200");
            // Within 200 frames the row of an index that no player holds is cleared.
            Assert.Equal(0, Share.Get(11, 0));

            // A row cleared as a newcomer takes the place: all his words go again, zeros too.
            Share.Set(Local.Index, 1, 7);
            Share.Set(Local.Index, 0, 0);
            Game.Run("frames 1050");
            Assert.Equal(0, Share.Get(Local.Index, 1));
            Assert.NotEqual(0, Share.Get(Local.Index, 0));
        }

        [Fact]
        public void ReportsFromOtherModsCountOnlyForTheLocalActor()
        {
            long doors = Registry.Profile.Get("doors_used");
            // A report names its action by the hash of "inc|counter" and carries the amount in x;
            // only the one sent as the local actor counts.
            ActionRequests.Broadcast("achievements.report", Local, ModProposals.Hash("inc|doors_used"), new Vector3(3, 0, 0));
            ActionRequests.Broadcast("achievements.report", Bruno, ModProposals.Hash("inc|doors_used"), new Vector3(3, 0, 0));
            ActionRequests.Broadcast("achievements.report", Local, ModProposals.Hash("inc|kills_total"), new Vector3(3, 0, 0)); // no achievement names it
            Assert.Equal(doors + 3, Registry.Profile.Get("doors_used"));
        }

        [Fact]
        public void ZonesFromTheirFileCountVisitsInPlay()
        {
            string file = Path.Combine(BepInEx.Paths.PluginPath, "Assets", "achievements", "zones.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The file adds both a zone and an achievement unlocked by visiting it.
            File.WriteAllText(file, "{ \"zones\": [ { \"id\": \"well\", \"x\": 40, \"y\": 0, \"z\": 40 } ],"
                + " \"achievements\": [ { \"id\": \"z_well\", \"name\": \"Au puits\", \"trigger\": \"visit\", \"zone\": \"well\" } ] }");
            // F10 opens the admin panel; noting the position copies a zone entry with its
            // coordinates to the clipboard.
            Game.Run("key F10", "click Recharger les zones", "click Noter ma position (zone)", "key Escape");
            Assert.Contains("\"x\": ", GUIUtility.systemCopyBuffer);

            Game.Round();
            // One unit from the well at (40, 0, 40).
            Local.transform.position = new Vector3(41, 0, 40);
            Game.Run("frames 20");
            // The visit may still be held as a game value or already be in the profile; their sum
            // is 1 either way, so it was counted once.
            Assert.Equal(1, Registry.GameValue("zone_z_well") + Registry.Profile.Get("zone_z_well"));
            Game.Run("state End");
            // At the End the visit unlocks z_well.
            Assert.True(Registry.IsUnlocked(Registry.ById["z_well"]));
        }
    }
}
