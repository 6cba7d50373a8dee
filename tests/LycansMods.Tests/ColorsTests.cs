/*
 * Tests the colour mod. The host stores each player's chosen colour in ColorState when it gets a
 * "colors.set" request. The local page keys step around the palette and save the choice in the
 * config. A saved preference fills an empty slot once per state object. Other mods read, override
 * and request colours through PlayerColors and AppearanceHooks. The constructor enters the pregame
 * state because the host stores requests only in the lobby. Dispose puts back host mode, the
 * switcher and an unset saved colour.
 */
using System.Linq;
using System.Reflection;
using LycansMod.Colors;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class ColorsTests : System.IDisposable
    {
        public ColorsTests()
        {
            Game.Start();
            Game.Run("state Pregame");
        }

        public void Dispose()
        {
            // Tests switch to client mode; setting it back here keeps a failed test from leaving
            // it on.
            Game.Player("1").Runner.AsClient = false;
            Game.Config<bool>("lycans.colors", "Sélecteur", "Active").Value = true;
            Game.Config<int>("lycans.colors", "Préférences", "MaCouleur").Value = -1;
        }

        private static ColorState State => ModNetworkHub.Carrier.GetComponent<ColorState>();
        /// <summary>
        /// The request is sent as if it came from that player's machine.
        /// </summary>
        private static void Ask(string player, int color) => ActionRequests.Request("colors.set", Game.Player(player), color);

        [Fact]
        public void LoadsWithItsSettingsSectionAndState()
        {
            // These are the defaults: switcher on, PageUp/PageDown as keys, and -1 for no saved
            // colour.
            Assert.Equal((true, KeyCode.PageUp, KeyCode.PageDown, -1), (Game.Config<bool>("lycans.colors", "Sélecteur", "Active").Value,
                Game.Config<KeyCode>("lycans.colors", "Sélecteur", "CouleurSuivante").Value,
                Game.Config<KeyCode>("lycans.colors", "Sélecteur", "CouleurPrecedente").Value,
                Game.Config<int>("lycans.colors", "Préférences", "MaCouleur").Value));
            Assert.Contains("players:colors", ModRegistry.AllCapabilities());
            Assert.Equal("players", ModConfigRegistry.Sections.Single(s => s.ModName == "Lycans Colors").ChapterId);
            Assert.NotNull(State);
            Assert.True(Game.Logged(0, "Lycans Colors 1.1.0 chargé."));
        }

        [Fact]
        public void PageKeysStepTheColourAroundThePalette()
        {
            Ask("1", 11);
            Game.Run("key PageUp");
            // Colour 11 is the last of the 12, so PageUp wraps around to 0.
            Assert.Equal(0, PlayerColors.Get(Game.Player("1")));
            Game.Run("key PageDown", "key PageDown");
            // Two PageDowns from 0 go 0 → 11 → 10, and the result is saved as the preference.
            Assert.Equal(10, PlayerColors.Get(Game.Player("1")));
            Assert.Equal(10, Game.Config<int>("lycans.colors", "Préférences", "MaCouleur").Value);
        }

        [Fact]
        public void HostStoresRequestsOnlyInTheLobbyWithTheSwitcherOn()
        {
            Ask("Bruno", 14);
            // The raw slot stores the colour modulo 12 plus one: 14 → 2 → raw 3.
            Assert.Equal(3, State.GetRaw(1));
            Ask("Bruno", -1);
            // -1 clears the choice, and raw 0 means no colour.
            Assert.Equal(0, State.GetRaw(1));
            Game.Config<bool>("lycans.colors", "Sélecteur", "Active").Value = false;
            // Each of the next three requests must be ignored: switcher off, local machine acting
            // as a client, and a round in progress.
            Ask("Bruno", 4);
            Game.Config<bool>("lycans.colors", "Sélecteur", "Active").Value = true;
            Game.Player("1").Runner.AsClient = true;
            Ask("Bruno", 4);
            Game.Player("1").Runner.AsClient = false;
            Game.Round();
            Ask("Bruno", 4);
            // Raw still 0 shows that none of the three was stored.
            Assert.Equal(0, State.GetRaw(1));
            Game.Run("state Pregame");
        }

        [Fact]
        public void SavedColourFillsAnEmptySlotOncePerState()
        {
            Plugin plugin = (Plugin)BepInEx.Bootstrap.Chainloader.PluginInfos["lycans.colors"].Instance;
            // Clearing the private field makes the plugin treat the current state as one it has
            // not restored into yet.
            typeof(Plugin).GetField("_restoredFor", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, null); // a new session's state
            Ask("1", -1);
            Game.Config<int>("lycans.colors", "Préférences", "MaCouleur").Value = 17;
            Game.Run("frames 1");
            // The saved 17 is stored as raw 6, since 17 modulo 12 is 5, plus one.
            Assert.Equal(6, State.GetRaw(0));
            Ask("1", -1);
            Game.Run("frames 1");
            // After the slot is cleared again, the preference is not re-applied, because the
            // restore happened once for this state.
            Assert.Equal(0, State.GetRaw(0));
        }

        [Fact]
        public void ModelsGlowsAndPlayerListWearTheColours()
        {
            PlayerController bruno = Game.Player("Bruno");
            Ask("Bruno", 5);
            // PlayerColors.Set overrides the requested colour 5 with 7 for the model and glow.
            PlayerColors.Set(bruno, 7);
            bruno.PlayerEffectManager.glowingLight.enabled = true;
            Game.Run("frames 1");
            Assert.Same(ColorManager.GetTexture(7), bruno.villagerMeshRenderer.material.mainTexture);
            Assert.Equal(ColorManager.GetColor(7), bruno.PlayerEffectManager.glowingLight.color);
            // The player-list border keeps the requested colour, not the override.
            Assert.Equal(ColorManager.GetColor(5), GameManager.Instance.gameUI._playerDisplays[bruno.Ref].borderColor.color);
            PlayerColors.Set(bruno, -1);
            bruno.PlayerEffectManager.glowingLight.enabled = false;
            Game.Run("frames 1");
            // Clearing the override with -1 brings the model back to the requested colour 5.
            Assert.Same(ColorManager.GetTexture(5), bruno.villagerMeshRenderer.material.mainTexture);
        }

        [Fact]
        public void OtherModsReadSetAndRequestColours()
        {
            PlayerController chloe = Game.Player("Chloé");
            int own = PlayerColors.Get(chloe);
            Assert.Equal(12, PlayerColors.Count);
            Game.Player("1").Runner.AsClient = true;
            PlayerColors.Set(chloe, 9);
            Game.Player("1").Runner.AsClient = false;
            // While the machine acts as a client, Set leaves the colour unchanged.
            Assert.Equal(own, PlayerColors.Get(chloe));
            PlayerColors.Set(chloe, 9);
            Assert.Equal(9, PlayerColors.Get(chloe));
            PlayerColors.Set(chloe, -1);
            AppearanceHooks.RequestColor(-1);
            Assert.Equal(11, PlayerColors.Get(Game.Player("1")));
            // The colour reached through RequestColor is also written to the saved preference.
            Assert.Equal(11, Game.Config<int>("lycans.colors", "Préférences", "MaCouleur").Value);
        }
    }
}
