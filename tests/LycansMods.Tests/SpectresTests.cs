/*
 * Tests the Spectres mod. Spectres appear when the weather mod reports certain weather codes. They
 * start on loot, drift at a set speed, flee candles faster, and turn purple under candle light. A
 * spectre that reaches the local player slows and frightens them, and the hit is broadcast so
 * others hear it. Other mods are stood in for through AppDomain slots, which the With helper
 * replaces and restores. The spectre state is read from the SpectreState component on the shared
 * network carrier.
 */
using System;
using System.Linq;
using LycansMod.SpectresMod;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SpectresTests
    {
        public SpectresTests() => Game.Start();

        private static SpectreState S => ModNetworkHub.Carrier.GetComponent<SpectreState>();
        private static PlayerController Local => Game.Player("1");
        /// <summary>
        /// Distance on the ground plane only, so height differences do not count.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        private static AudioSource[] Sounds => AudioManager.Instance.GetComponentsInChildren<AudioSource>();

        /// <summary>Runs the test while the weather mod says <paramref name="weather"/> and the candle mod lights <paramref name="candle"/>.</summary>
        private static void With(int weather, Vector3? candle, Action test)
        {
            AppDomain d = AppDomain.CurrentDomain;
            // Both previous slot values are kept and put back in the finally, even when the test
            // fails.
            object current = d.GetData("lycans.weather.current"), nearest = d.GetData("lycans.candles.nearest");
            d.SetData("lycans.weather.current", (Func<int>)(() => weather));
            // When candle is null, the existing candle provider is left in place.
            if (candle != null) d.SetData("lycans.candles.nearest", (Func<Vector3, Vector3?>)(p => candle));
            try { test(); }
            finally { d.SetData("lycans.weather.current", current); d.SetData("lycans.candles.nearest", nearest); Game.Run("frames 1"); }
        }

        /// <summary>The way the first spectre goes in a second.</summary>
        private static float DriftInFiftyFrames()
        {
            // Two frames are run first so that a spectre spawned this frame is already drifting.
            Game.Run("frames 2");
            float way = 0f;
            for (int i = 0; i < 50; i++)
            {
                Vector3 from = S.Position(0);
                Game.Run("frames 1");
                way += Flat(from, S.Position(0));
            }
            return way;
        }

        private static void ForceShow() => Game.Run("key F10", "click Afficher sans la météo (test)", "key Escape");

        [Fact]
        public void InTheSpectralMistSpectresStartOnLootAndShowEverywhere()
        {
            Game.Run("state Pregame");
            // Weather code 0 must give no spectres, while 111 below gives four.
            With(0, null, () => Game.Run("frames 1"));                                  // clear weather: none
            Assert.Equal(0, S.Count);
            With(111, null, () =>
            {
                Game.Run("frames 1");
                Assert.Equal(4, S.Count);
                Vector3[] loot = UnityEngine.Object.FindObjectsOfType<Loot>().Select(l => l.transform.position).ToArray();
                // Each spectre has a non-zero seed and starts within 0.5 m of some loot.
                for (int i = 0; i < 4; i++) Assert.True(S.Seed(i) != 0 && loot.Min(l => Flat(l, S.Position(i))) < 0.5f);

                Game.Run("frames 100");
                GameObject spectre = GameObject.Find("Spectre");
                Assert.Equal("halloween_spectre", spectre.GetComponentInChildren<MeshFilter>().sharedMesh.name);
                Assert.Equal(LightType.Point, spectre.GetComponentInChildren<Light>().type);
                Assert.NotNull(spectre.transform.Find("Mist").GetComponent<ParticleSystem>());
                AudioSource whisper = spectre.GetComponent<AudioSource>();
                Assert.True(whisper.clip.name == "SPECTRE_WHISPER" && whisper.loop
                    && whisper.outputAudioMixerGroup == AudioManager.Instance.GetMixerGroup(AudioManager.MixerTarget.MAP));
            });
            // Once the weather provider is restored, the count drops to 0 at once. The objects
            // themselves are gone 120 frames later, after they fade.
            Assert.Equal(0, S.Count);
            Game.Run("frames 120");
            Assert.Null(GameObject.Find("Spectre"));
        }

        [Fact]
        public void SpectresDriftAtTheirSpeedAndFleeCandlesFaster()
        {
            Game.Run("state Pregame");
            With(112, null, () => Assert.InRange(DriftInFiftyFrames(), 1.36f, 1.41f));          // Vitesse 1.4 m/s
            // Fleeing a candle at the origin multiplies the speed by 2.2. For example, 1.4 m/s ×
            // 2.2 = 3.08 m, which is why the upper bound is 3.09.
            With(112, Vector3.zero, () => Assert.InRange(DriftInFiftyFrames(), 3f, 3.09f));     // 2.2 times as fast
        }

        [Fact]
        public void ASpectreSentAtThePlayerSlowsAndFrightensHim()
        {
            Game.Round();
            ForceShow();
            try
            {
                long hits = LycansMod.AchievementsMod.Registry.Profile.Get("spectre_hits");
                int mark = Game.Mark;
                Game.Run("key F10", "click Un spectre vient sur moi", "key Escape");
                // The spectre is sent 6 m ahead of the player. The lower bound of 4.5 m allows for
                // movement before the check.
                Assert.InRange(Flat(Local.transform.position, S.Position(0)), 4.5f, 6.05f);                // 6 m ahead
                string hit = "[Spectres] " + Local.PlayerData.Username + " traverse un spectre : ralenti 5 s, Paranoïa 10 s, écholocation 8 s.";
                // The test polls every 2 frames, for up to 600 frames in total, until the hit is
                // logged.
                for (int i = 0; i < 300 && !Game.Logged(mark, hit); i++) Game.Run("frames 2");

                Assert.InRange(S.SlowUntil(Local.Index) - GameManager.Instance.Runner.SimulationTime, 4.9f, 5f);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<ParanoiaEffect>(), e => e.EffectPlayer == Local.Ref && e.duration == 10f);
                Assert.Equal(hits + 1, LycansMod.AchievementsMod.Registry.Profile.Get("spectre_hits"));
                // The victim's shriek is not spatial (spatialBlend 0), so it plays at full volume
                // wherever the victim is.
                Assert.Contains(Sounds, s => s.name.StartsWith("SPECTRE_SHRIEK") && s.spatialBlend == 0f);
                Game.Run("frames 260");                                                    // the slow is over
                Assert.Single(Game.Since(mark), l => l.Contains(hit));                 // once per DélaiSecondes
            }
            finally { ForceShow(); }
        }

        [Fact]
        public void OthersHearAnotherPlayersHitWhereHeStands()
        {
            PlayerController bruno = Game.Player("Bruno");
            ActionRequests.Broadcast("spectres.hit", bruno, 0);
            // Other players hear the shriek 1.5 m above the hit player's position.
            Assert.Contains(Sounds, s => s.name.StartsWith("SPECTRE_SHRIEK") && s.transform.position == bruno.transform.position + Vector3.up * 1.5f);
        }

        [Fact]
        public void UnderCandleLightSpectresTurnPurple()
        {
            Game.Run("state Pregame");
            AppDomain d = AppDomain.CurrentDomain;
            object lit = d.GetData("lycans.candles.inLight");
            // Every point is reported as lit by a candle, so every spectre must take the purple
            // colours.
            d.SetData("lycans.candles.inLight", (Func<Vector3, bool>)(p => true));
            try
            {
                With(111, null, () =>
                {
                    Game.Run("frames 100");
                    GameObject spectre = GameObject.Find("Spectre");
                    Color c = spectre.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_BaseColor");
                    Assert.Equal(0f, Vector3.Distance(new Vector3(c.r, c.g, c.b), new Vector3(0.85f, 0.6f, 1f)), 3);
                    // The colours are compared as strings, which uses Color's rounded ToString
                    // format.
                    Assert.Equal(new Color(0.75f, 0.4f, 1f).ToString(), spectre.GetComponentInChildren<Light>().color.ToString());
                });
            }
            finally { d.SetData("lycans.candles.inLight", lit); }
        }

        [Fact]
        public void OnlyTheVictimsScreenFlashesForOnePointFourSeconds()
        {
            // The flash is a white texture drawn over the whole screen.
            bool Flash() => GUI.Textures.Any(t => t.Value == Texture2D.whiteTexture && t.Key.Equals(new Rect(0f, 0f, Screen.width, Screen.height)));
            ActionRequests.Broadcast("spectres.hit", Game.Player("Bruno"), 0);
            Game.Run("frames 1");
            // Bruno's hit must not flash the local screen.
            Assert.False(Flash());
            ActionRequests.Broadcast("spectres.hit", Local, 0);
            // The flash must still show 65 frames after the local hit and be gone 10 frames later.
            Game.Run("frames 65");
            Assert.True(Flash());
            Game.Run("frames 10");
            Assert.False(Flash());
        }

        [Fact]
        public void TheHostSettingsAreInTheWorldChapter()
        {
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == Plugin.Name);
            Assert.Equal("world", section.ChapterId);
            Assert.True(section.GetEnabled() == Game.Config<bool>(Plugin.Guid, "Général", "Active").Value);
            // The panel fields and their ranges must appear in exactly this order.
            Assert.Equal(new[] { "Nombre 0-8", "Ralentissement (%) 0-95", "Paranoïa (s) 1-60", "Écholocation (s) 0-60" },
                section.Fields.Select(f => f.Label + " " + f.Min + "-" + f.Max));
        }
    }
}
