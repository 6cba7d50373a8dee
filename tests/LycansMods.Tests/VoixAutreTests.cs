/*
 * Tests a potion effect that moves the drinker's voice speaker onto another living player, inside
 * a game that the constructor starts fresh for every test. The first test checks the config
 * defaults, the translation, the registered capability and that the effect is drawn only while
 * Active is on. The second test works out the expected donor the same way the assertions expect
 * it: the effect object's raw id, modulo the number of other living players, picks one from that
 * list in index order. The speaker must follow that donor, move to a new donor when the current
 * one dies, and fall back to the drinker when nobody else is alive or after a cure.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.VoixAutrePotion;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class VoixAutreTests
    {
        public VoixAutreTests() => Game.Start();

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        [Fact]
        public void DefinesTheEffectDrawnOnlyWhileActive()
        {
            Assert.Equal((false, 20), (Setting<bool>("Active").Value, Setting<int>("DureeSecondes").Value));
            Assert.Equal("Borrowed Voice", Translations.Get("DUCK_EFFECT_VOIX_AUTRE"));
            Assert.Contains("potion:voix-autre", ModRegistry.AllCapabilities());
            Assert.False(Game.Drawn("VoixAutreEffect"));
            Setting<bool>("Active").Value = true;
            // Active is switched off again in the finally block, so a failed assertion cannot
            // leave the effect in the draw for later tests.
            try { Assert.True(Game.Drawn("VoixAutreEffect")); }
            finally { Setting<bool>("Active").Value = false; }
            Game.Drink("Bruno", "VoixAutreEffect");
            // Single() throws unless exactly one live instance exists, so an effect left over from
            // an earlier drink would fail this lookup.
            VoixAutreEffect effect = CustomEffect.LiveInstances<VoixAutreEffect>().Single();
            Assert.Equal((20f, Effect.EffectType.Neutral, new Color(0.65f, 0.35f, 0.75f)), (effect.duration, effect.effectType, effect.color));
            // Curing ends the effect so the next test's Single() lookup starts with no leftover
            // instance.
            Game.Cure();
        }

        [Fact]
        public void TheDrinkersVoiceComesFromAnotherLivingPlayer()
        {
            Game.Cure();
            Game.Round();
            PlayerController bruno = Game.Player("Bruno");
            Transform speaker = bruno.GetComponentInChildren<VoiceSpeaker>().transform;
            Game.Drink("Bruno", "VoixAutreEffect");
            uint id = CustomEffect.LiveInstances<VoixAutreEffect>().Single().Object.Id.Raw;
            // The donor is recomputed on every call, so it tracks deaths. For example, id 7 with
            // three other living players gives 7 % 3 = 1, which picks the second player by index.
            PlayerController Donor() { var others = LycansGame.Players.Where(p => p != bruno && !p.IsDead).OrderBy(p => p.Index).ToList(); return others[(int)(id % (uint)others.Count)]; }

            PlayerController donor = Donor();
            Assert.True(donor.transform.position == speaker.position);
            Game.Run("kill " + donor.PlayerData.Username);
            Assert.NotEqual(donor, Donor());
            Assert.True(Donor().transform.position == speaker.position);
            // Killing every other player leaves the donor list empty, so after one frame the
            // speaker must sit on Bruno himself.
            foreach (PlayerController p in LycansGame.Players.Where(p => p != bruno)) p.Rpc_Kill(Fusion.PlayerRef.None);
            Game.Run("frames 1");
            Assert.True(bruno.transform.position == speaker.position);
            Game.Cure();
            Game.Round();
            Assert.True(bruno.transform.position == speaker.position);
        }
    }
}
