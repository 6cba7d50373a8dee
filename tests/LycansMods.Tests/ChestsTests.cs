/*
 * Tests the chest mod. Place writes a two-chest placements file and runs the reload callback the
 * mod publishes in AppDomain data. Ready then starts a round with every loot slot filled and the
 * local player looking at the first chest. The tests cover opening by holding the interact key,
 * taking loot, a saboteur's trap, loot refreshes, the admin tab, the shared hooks other mods use,
 * and the host's checks on open requests. Static fields make the hooks register only once per
 * process, because registrations outlive the test that added them. Dispose releases keys, closes
 * panels and restores the empty-slot percentage after each test.
 */
using System;
using System.IO;
using System.Linq;
using LycansMod.Chests;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class ChestsTests : IDisposable
    {
        /// <summary>
        /// This stays null until the refill hook is registered; after that it holds the night flag
        /// from the last refill.
        /// </summary>
        private static bool? _refillNight;
        /// <summary>
        /// _veto is the answer the registered open hook gives, and _vetoAdded keeps that hook from
        /// being registered again in later tests.
        /// </summary>
        private static bool _veto, _vetoAdded;

        public ChestsTests() => Game.Start();

        public void Dispose()
        {
            // Releasing E first means a test that failed mid-hold cannot leave the key held down
            // for the next test.
            Game.Run("hold E off", "frames 1");
            if (CursorControl.AnyPanelOpen) Game.Run("key Escape");
            // 30 is the default share of loot slots left empty; Ready sets it to 0.
            Empty.Value = 30;
        }

        private static BepInEx.Configuration.ConfigEntry<int> Empty => Game.Config<int>(Plugin.Guid, "Loot", "VidePourcent");
        private static ChestState State => ModNetworkHub.Carrier.GetComponent<ChestState>();
        private static GameUI Ui => GameManager.Instance.gameUI;
        /// <summary>
        /// E is held for 70 frames to finish the open, and the 40 frames after release let the lid
        /// move.
        /// </summary>
        private static void Open() => Game.Run("hold E", "frames 70", "hold E off", "frames 40");

        /// <summary>Two chests on the map's edge, of the model the part ships (lid, two loot spots).</summary>
        internal static void Place()
        {
            // The chests stay in the scene across tests, so they are built only the first time.
            if (GameObject.Find("LycansChest_2") != null) return;
            string file = Path.Combine(BepInEx.Paths.PluginPath, "Assets", "chests", "placements.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The two chests stand at x -25, 4 m apart along z, both turned 90°; the second one's
            // position, (-25, 0, -16), is checked below.
            File.WriteAllText(file, "{ \"chests\": [ { \"x\": -25, \"z\": -12, \"yaw\": 90 }, { \"x\": -25, \"z\": -16, \"yaw\": 90 } ] }");
            ((Action)AppDomain.CurrentDomain.GetData("lycans.chests.reload"))();
            // Sixty frames give the reload time to build both chests.
            Game.Run("frames 60");
        }

        /// <summary>A round with the chests full (no slot left empty), the local player before the first, looking at it.</summary>
        private static PlayerController Ready()
        {
            Place();
            Game.Round();
            ExtendedRoles.Set(Game.Player("1").Index, ExtendedRole.Villager); // no role drawn this round (a Rat keeps the harvest)
            // With 0 % empty, the refresh below fills every slot.
            Empty.Value = 0;
            GameManager.Instance.UpdateLoot(false);
            Game.Run("goto 1 LycansChest_1", "look LycansChest_1", "frames 40"); // a lid left open closes
            return Game.Player("1");
        }

        [Fact]
        public void OneChestPerPlacementWithItsModelLidAimBoxAndLoot()
        {
            Ready();
            GameObject chest = GameObject.Find("LycansChest_1");
            Assert.Same(chest.transform, ChestHooks.Root(0));
            Assert.Same(chest.transform.Find("Lid"), ChestHooks.Lid(0));
            Assert.Equal("Universal Render Pipeline/Lit", chest.GetComponent<MeshRenderer>().sharedMaterial.shader.name);
            Assert.True(chest.transform.Find("ChestAim").GetComponent<BoxCollider>().isTrigger);
            // The count and the second chest's position come from the placements file written by
            // Place.
            Assert.Equal((2, new Vector3(-25f, 0f, -16f)), (ChestHooks.Count, ChestHooks.Position(1)));
            Transform loot = chest.transform.Find("Location Loot A/ChestLoot");
            Assert.Equal("Sphere", loot.GetComponent<MeshFilter>().sharedMesh.name);
            Color glow = loot.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissionColor");
            // The loot's glow is one of the loot rarity colours scaled by 0.6.
            Assert.Contains(glow, UnityEngine.Object.FindObjectsOfType<Loot>().Select(l => l.RarityColor * 0.6f));
        }

        [Fact]
        public void HoldingInteractOpensAClickTakesEachLootThenCloses()
        {
            Ready();
            Assert.Equal("CHEST_UI_OPEN", Ui.Interaction);
            Game.Run("hold E", "frames 30");
            // After 30 frames of holding, the ability slot in the HUD shows the hold in progress.
            Assert.True(GameObject.Find("LycansAbilityHud/BelowAction/Ability C").activeSelf);
            Game.Run("frames 40", "hold E off", "frames 40");
            Assert.True(ChestHooks.IsOpen(0));
            // The open lid is tilted -105° about x, to within 0.1°.
            Assert.True(Quaternion.Angle(Quaternion.Euler(-105f, 0f, 0f), ChestHooks.Lid(0).localRotation) < 0.1f);

            int score = GameManager.Instance.Score;
            PlayerController alice = Game.Player("1");
            (alice.Role, alice.Hunger) = (PlayerController.PlayerRole.Villager, 50f); // a wolf eats no loot
            Game.Run("look LycansChest_1/Location Loot A", "frames 1");
            Assert.Equal("CHEST_UI_TAKE", Ui.Interaction);
            Game.Run("key E", "look LycansChest_1/Location Loot B", "key E");
            // -1 marks an emptied slot; taking two loots adds 2 to the score.
            Assert.Equal((-1, -1, score + 2), (State.Loot(0, 0), State.Loot(0, 1), GameManager.Instance.Score));
            // Two loots take hunger from 50 to about 70; the range allows for the per-frame drain.
            Assert.InRange(alice.Hunger, 69.9f, 70f); // each loot's hunger, as on the map

            Game.Run("look LycansChest_1", "frames 1");
            Assert.Equal("CHEST_UI_CLOSE", Ui.Interaction);
            Game.Run("key E", "frames 1");
            Assert.False(ChestHooks.IsOpen(0));
            Assert.Null(Ui.Interaction); // nothing to do while the lid moves
        }

        [Fact]
        public void ASaboteurRigsAChestWithHisSmokeAndTheNextOpeningBlowsUp()
        {
            PlayerController alice = Ready(), bruno = Game.Player("2");
            ExtendedRoles.Set(alice.Index, ExtendedRole.Saboteur);
            GameManager game = GameManager.Instance;
            // A smoke item is spawned and claimed by the local player, who is now a saboteur;
            // holding it changes the chest prompt to the trap prompt.
            game.Runner.Spawn(game.spawnableItemPrefabs.OfType<SmokeItem>().First(), alice.transform.position, Quaternion.identity).Rpc_ClaimItem(alice.Ref);
            Game.Run("frames 1");
            Assert.Equal("CHEST_UI_TRAP", Ui.Interaction);
            Open();
            // The hold rigs the chest instead of opening it, and the smoke is used up.
            Assert.Equal((true, false), (State.Trapped(0), State.IsOpen(0)));
            Assert.Null(alice.Item);

            Game.Run("goto 2 LycansChest_1");
            bruno.Hunger = 10f;
            alice.Hunger = 100f;
            // The other player now opens the rigged chest, with 10 hunger, while the saboteur at
            // the same spot has 100.
            Open();
            Assert.Equal((true, false), (State.IsOpen(0), State.Trapped(0)));
            Assert.NotNull(GameObject.Find("ChestExplosion"));
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Smoke>(), s => Vector3.Distance(s.transform.position, ChestHooks.Position(0)) < 1f);
            // The blast costs the saboteur 25 to 30 hunger, and the player who had only 10 dies.
            Assert.InRange(alice.Hunger, 70f, 75f);
            Assert.True(bruno.IsDead);
            // The saboteur role is cleared so the next Ready starts from a villager.
            ExtendedRoles.Set(alice.Index, ExtendedRole.Villager);
        }

        [Fact]
        public void ALootRefreshClosesAndRefillsAndThePregameClearsEverything()
        {
            Ready();
            // The refill hook is registered once; its closure keeps the last night flag it
            // received.
            if (_refillNight == null) ChestHooks.OnRefill(night => _refillNight = night);
            Open();
            Game.Run("look LycansChest_1/Location Loot A", "key E");
            Empty.Value = 100;
            GameManager.Instance.UpdateLoot(false);
            // A refresh closes the open chest, and the slot that was taken stays empty at 100 %.
            Assert.Equal((false, -1), (State.IsOpen(0), State.Loot(0, 0)));
            // The slot that was not taken keeps its loot.
            Assert.True(State.Loot(0, 1) >= 0);
            Assert.Equal(GameManager.LightingManager.IsNight, _refillNight);
            Empty.Value = 0;
            GameManager.Instance.UpdateLoot(false);
            // At 0 %, the next refresh fills the emptied slot again.
            Assert.True(State.Loot(0, 0) >= 0);

            Game.Run("state Pregame");
            // The pregame state empties every slot of both chests and closes them.
            Assert.Equal((-1, -1, false), (State.Loot(0, 0), State.Loot(1, 1), State.IsOpen(0)));
        }

        [Fact]
        public void AdminTabRefillsAndTogglesTheChestInView()
        {
            Ready();
            // F10 opens the admin tab; the buttons are found by their French labels.
            Game.Run("state Pregame", "key F10", "click Remplir les coffres");
            Assert.True(State.Loot(0, 0) >= 0 && State.Loot(1, 1) >= 0);
            Game.Run("click Ouvrir / fermer le coffre visé");
            // Only the chest in view is toggled: the first opens and the second stays shut.
            Assert.Equal((true, false), (State.IsOpen(0), State.IsOpen(1)));
        }

        [Fact]
        public void OthersFindTheChestsThroughTheSharedHooks()
        {
            Ready();
            Game.Run("state Pregame");
            // Both chests lie 2 m from the point, inside the 5 m radius; the pregame emptied their
            // 2 × 2 slots, so 4 are refilled.
            Assert.Equal(4, LootHooks.RefillChestsNear(new Vector3(-25f, 0f, -14f), 5f, 100));
            // All slots are full now, so a second call refills none.
            Assert.Equal(0, LootHooks.RefillChestsNear(new Vector3(-25f, 0f, -14f), 5f, 100));
            Assert.True(ChestHooks.PutRareLoot(1, 0));
        }

        [Fact]
        public void TheHostRefusesAFarPlayerOutsideTheHuntOrAVetoedOpening()
        {
            Ready();
            PlayerController bruno = Game.Player("2");
            // The hook reads _veto each time, so one registration serves every run.
            if (!_vetoAdded) ChestHooks.BeforeOpen((p, chest) => _veto);
            _vetoAdded = true;
            // The requesting player is not near the chest yet, so this request is refused.
            ActionRequests.Request("chest.open", bruno, 0);
            // Once the player is next to the chest, the meeting state puts the request outside the
            // hunt, so the next one is refused too.
            Game.Run("goto 2 LycansChest_1", "state Meeting");
            ActionRequests.Request("chest.open", bruno, 0);
            Game.Run("state Play");
            _veto = true;
            // The finally block clears the veto even if the request throws.
            try { ActionRequests.Request("chest.open", bruno, 0); } finally { _veto = false; }
            Assert.False(State.IsOpen(0));
            ActionRequests.Request("chest.open", bruno, 0);
            // Only the last request, near the chest, during play and without a veto, opens it.
            Assert.True(State.IsOpen(0));
        }
    }
}
