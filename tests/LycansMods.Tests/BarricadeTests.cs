/*
 * Tests the barricade mod through the simulated game: loading the placements, pool membership,
 * building by holding the item key at a spot, what interrupts a build, repairing a portal instead,
 * kicks that wear a barricade down, the build hint, and clearing at a new game. Take sets up the
 * common state, a round in which the local player (Alice) holds planks at spot #1. Build then also
 * finishes a barricade there with a 1 s build time. Played hooks the world sound call so that a
 * test can list the clip names its commands played. Settings and published hooks changed by a test
 * are put back in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.Barricade;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using BarricadePlugin = LycansMod.Barricade.Plugin;

namespace LycansMods.Tests
{
    /// <summary>The spots come from Assets/barricades/placements.json: #1 at (0, 0, -12), #2 at (4, 0, -12).</summary>
    public class BarricadeTests
    {
        /// <summary>
        /// Numbers the planks Take spawns so each gets its own name for the interact command; being
        /// static, it keeps counting across tests.
        /// </summary>
        private static int _count;

        public BarricadeTests() => Game.Start();

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(BarricadePlugin.Guid, "Général", key);
        private static PlayerController Alice => Game.Player("1");

        /// <summary>The sounds played in the world while the commands run.</summary>
        private static List<string> Played(params string[] commands)
        {
            var played = new List<string>();
            // Records each clip name, then calls the original so the sound still plays.
            On.AudioManager.hook_PlayPosition hook = (orig, clip, at, mixer, range, volume) => { played.Add(clip); return orig(clip, at, mixer, range, volume); };
            On.AudioManager.PlayPosition += hook;
            // The hook is removed in finally so it never outlives this call.
            try { Game.Run(commands); } finally { On.AudioManager.PlayPosition -= hook; }
            return played;
        }

        /// <summary>A fresh round; the local player takes planks and stands in the opening of spot #1.</summary>
        private static PlanksItem Take()
        {
            Game.Round();
            Alice.Item?.DestroyItem(); // the Chef's ladle
            // Spawned one unit ahead of the player, then picked up by the interact command through
            // its unique name.
            var planks = (PlanksItem)CustomItems.Spawn("PlanksItem", Alice.transform.position + Vector3.forward, Quaternion.identity);
            planks.name = "Planches " + ++_count;
            Game.Run("interact 1 " + planks.name);
            // 0.4 units from spot #1 at (0, 0, -12).
            Alice.transform.position = new Vector3(0f, 0f, -12.4f);
            Game.Run("frames 1");
            return planks;
        }

        /// <summary>Spot #1 barricaded by the local player (build time 1 s, the item key held through).</summary>
        private static GameObject Build()
        {
            Take();
            // 1 s instead of the 4 s restored below, so the 60 frames held finish the build.
            Setting<float>("DureePoseSecondes").Value = 1f;
            try { Game.Run("hold Q", "frames 60", "hold Q off", "frames 1"); }
            finally { Setting<float>("DureePoseSecondes").Value = 4f; }
            return GameObject.Find("Barricade_1");
        }

        [Fact]
        public void LoadsThePlacementsAndReloadsThemOnDemand()
        {
            Assert.True(Game.Logged(0, "[Barricade] 2 emplacement(s) chargé(s)."));
            Assert.True(Game.Logged(0, "Lycans Barricade 1.0.0 chargé (actif=False, 2 emplacement(s))."));
            // The mod publishes its reload action in the AppDomain data; calling it reads the
            // placements again, which is logged after this mark.
            int mark = Game.Mark;
            ((Action)AppDomain.CurrentDomain.GetData("lycans.barricade.reload"))();
            Assert.True(Game.Logged(mark, "[Barricade] 2 emplacement(s) chargé(s)."));
        }

        [Fact]
        public void ActivePutsThePlanksInThePool()
        {
            Assert.False(Game.Pooled("PlanksItem"));
            Setting<bool>("Active").Value = true;
            // Planks are in the pool only while Active is on; it is switched back off in finally.
            try { Assert.True(Game.Pooled("PlanksItem")); }
            finally { Setting<bool>("Active").Value = false; }
            PlanksItem planks = Take();
            Assert.NotNull(planks.sprite);
            // The planks' visual is made of three planks.
            Assert.Equal(3, planks.transform.Find("PlanksItemVisual").childCount);
        }

        [Fact]
        public void HoldingTheItemKeyAtASpotBuildsABarricadeThatBlocks()
        {
            Take();
            // Two frames into the hold the build has begun: the player is frozen, the ability HUD
            // reads Barricade, and the barricade exists but does not block yet.
            List<string> sounds = Played("hold Q", "frames 2");
            Assert.False(Alice.IsCanMove());
            Assert.Equal("Barricade", AbilityHudTitle());
            GameObject barricade = GameObject.Find("Barricade_1");
            Assert.False(barricade.GetComponent<BoxCollider>().enabled);
            Assert.Single(barricade.GetComponentsInChildren<MeshRenderer>()); // one plank up
            int mark = Game.Mark;
            // The rest of the 4 s build: three hammer sounds over the whole build. Then the
            // collider blocks, three planks show and the barricade takes a door's layer.
            sounds.AddRange(Played("frames 210", "hold Q off", "frames 1"));
            Assert.Equal(new[] { "HAMMER", "HAMMER", "HAMMER" }, sounds);
            Assert.True(barricade.GetComponent<BoxCollider>().enabled);
            Assert.Equal(3, barricade.GetComponentsInChildren<MeshRenderer>().Length);
            Assert.Equal(GameObject.Find("Door 1").layer, barricade.layer);
            Assert.Null(Alice.Item);
            Assert.True(Alice.IsCanMove());
            Assert.True(Game.Logged(mark, "[Barricade] Alice barricade l'emplacement #1."));
        }

        /// <summary>
        /// The first text longer than one character under the Ability B object, which skips
        /// one-letter key labels.
        /// </summary>
        private static string AbilityHudTitle() =>
            GameObject.Find("Ability B")?.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text).FirstOrDefault(t => t.Length > 1);

        [Fact]
        public void ReleasingTheKeyDroppingThePlanksOrDyingStopsTheBuildAndGivesTheUseBack()
        {
            PlanksItem planks = Take();
            // Released after 5 frames: nothing is built, the planks stay in hand and the player
            // can move.
            Game.Run("hold Q", "frames 5", "hold Q off", "frames 3");
            Assert.Same(planks, Alice.Item);
            Assert.True(Alice.IsCanMove());
            Assert.Null(GameObject.Find("Barricade_1"));
            Game.Run("frames 25", "hold Q", "frames 2");               // the kept planks build again
            Assert.False(Alice.IsCanMove());
            Game.Run("hold Q off", "frames 3");
            Take();
            Game.Run("hold Q", "frames 5");
            // Losing the planks mid-build also stops it and frees the player.
            Alice.Item.DestroyItem();
            Game.Run("frames 2", "hold Q off");
            Assert.True(Alice.IsCanMove());
            planks = Take();
            // Dying mid-build leaves no barricade, and the planks keep their one use.
            Game.Run("hold Q", "frames 5", "kill 1", "frames 200", "hold Q off");
            Assert.Null(GameObject.Find("Barricade_1"));
            Assert.Equal(1, planks.ItemQuantity);
        }

        [Fact]
        public void WithNoFreeSpotTheSameHoldRepairsADamagedPortal()
        {
            // The saboteur role's hooks live under these AppDomain keys; their values are saved
            // first and written back in finally.
            var keys = new[] { "lycans.roles.saboteur.portalNear", "lycans.roles.saboteur.portalPos", "lycans.roles.saboteur.repair" };
            object[] saved = keys.Select(k => AppDomain.CurrentDomain.GetData(k)).ToArray();
            var repaired = new List<int>();
            // The nearby-portal hook gives portal 1 for any player, standing at (20, 0, 20); each
            // repair call adds its index to the list.
            RoleHooks.PublishPortals(p => 1, i => new Vector3(20f, 0f, 20f), repaired.Add);
            try
            {
                Take();
                // One unit from the portal and far from both spots, so the hold repairs instead of
                // building.
                Alice.transform.position = new Vector3(20f, 0f, 19f);
                Game.Run("frames 1");
                Setting<float>("DureePoseSecondes").Value = 1f;
                Game.Run("hold Q", "frames 60", "hold Q off", "frames 1");
                Assert.Equal(new[] { 1 }, repaired);
                // The repair uses up the planks.
                Assert.Null(Alice.Item);
            }
            finally
            {
                Setting<float>("DureePoseSecondes").Value = 4f;
                for (int i = 0; i < keys.Length; i++) AppDomain.CurrentDomain.SetData(keys[i], saved[i]);
            }
        }

        [Fact]
        public void KicksWearABarricadeDownAndFeedOnHunger()
        {
            GameObject barricade = Build();
            // Aiming at the barricade shows the hit prompt.
            Alice.UpdateRayCast(barricade, 2f);
            Assert.Equal("BARRICADE_UI_HIT", GameManager.Instance.gameUI.Interaction);
            float hunger = Alice.Hunger;
            List<string> sounds = Played("interact 1 Barricade_1", "interact 1 Barricade_1"); // the second within 0.75 s: refused
            Assert.StartsWith("DOOR_HIT_", sounds.Single());
            // One kick costs 3 hunger.
            Assert.Equal(hunger - 3f, Alice.Hunger, 1);
            Assert.Equal(3, barricade.GetComponentsInChildren<MeshRenderer>().Length); // 55 of 60 HP

            // A silent saboteur weakens it quietly, never below 1 HP; the next kick breaks it.
            object[] saved = { AppDomain.CurrentDomain.GetData("lycans.roles.saboteur.silent"), AppDomain.CurrentDomain.GetData("lycans.roles.saboteur.damage") };
            RoleHooks.PublishSaboteur(p => p == Alice, () => 100);
            // The 40 frames wait out the kick cooldown; the silent kick plays no sound.
            try { Assert.Empty(Played("frames 40", "interact 1 Barricade_1")); }
            finally { AppDomain.CurrentDomain.SetData("lycans.roles.saboteur.silent", saved[0]); AppDomain.CurrentDomain.SetData("lycans.roles.saboteur.damage", saved[1]); }
            // At 1 HP a single plank shows.
            Assert.Single(barricade.GetComponentsInChildren<MeshRenderer>());
            Assert.Equal("LOCK_BREAK", Played("frames 40", "interact 1 Barricade_1").Last());
            Assert.False(barricade.activeSelf);
        }

        [Fact]
        public void AWolfKicksHarderUnlessStarving()
        {
            GameObject barricade = Build();
            Alice.Role = PlayerController.PlayerRole.Wolf;
            Game.Run("key Mouse1", "frames 1"); // wolf form
            Alice.Hunger = 1f;
            // At hunger 1 the wolf's kick plays no sound.
            Assert.Empty(Played("interact 1 Barricade_1"));
            Alice.Hunger = 50f;
            Game.Run("interact 1 Barricade_1", "frames 40", "interact 1 Barricade_1");
            // Two wolf kicks cost 12 hunger, 6 each, against 3 for a human.
            Assert.Equal(50f - 12f, Alice.Hunger, 0);
            Assert.Equal(2, barricade.GetComponentsInChildren<MeshRenderer>().Length); // 40 of 60 HP
        }

        [Fact]
        public void NearAFreeSpotThePlanksShowTheBuildHintAndItsGizmo()
        {
            Take();
            // With no ray target the interaction falls back to the build prompt, with the item key
            // as its argument.
            Alice.ClearRayCast();
            Assert.Equal("BARRICADE_UI_BUILD", GameManager.Instance.gameUI.Interaction);
            Assert.Equal("Q", GameManager.Instance.gameUI.InteractionArgs.Single());
            Assert.Contains("BARRICADE_UI_BUILD Q", Game.Seen());
            Game.Run("frames 1");
            // The gizmo marks spot #1 itself.
            Assert.Equal(new Vector3(0f, 0f, -12f), GameObject.Find("BarricadeHint").transform.position);
        }

        [Fact]
        public void ANewGameClearsTheBarricades()
        {
            GameObject barricade = Build();
            Assert.NotNull(barricade);
            // Going back to Pregame removes the barricades.
            Game.Run("state Pregame", "frames 1");
            Assert.Null(GameObject.Find("Barricade_1"));
        }
    }
}
