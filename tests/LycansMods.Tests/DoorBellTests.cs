/*
 * Runs the door bell mod through in-game scenarios. Each test starts with Hang, which begins a
 * fresh round, walks a player to "Door 1", gives him a bell and uses it. The test then checks the
 * "DoorBell" child under that door, the prompt the game UI shows and the sounds counted by Heard.
 * Sound checks always compare counts taken before and after one action, because sources spawned by
 * earlier tests may still exist. A static counter keeps every bell's name unique so that interact
 * commands reach the intended one.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using Bell = LycansMod.DoorBellItem.Plugin;

namespace LycansMods.Tests
{
    public class DoorBellTests : IDisposable
    {
        /// <summary>
        /// Static because xUnit builds a new class instance per test; it only grows, so no two
        /// tests ever spawn a bell with the same name.
        /// </summary>
        private static int _count;

        public DoorBellTests() => Game.Start();

        /// <summary>
        /// Undoes the saboteur switch that the rip test turns on, so later tests start with it off.
        /// </summary>
        public void Dispose() => Game.Config<bool>("lycans.saboteur", "Général", "Active").Value = false;

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Bell.Guid, "Général", key);

        private static Door Door => GameObject.Find("Door 1").GetComponent<Door>();

        /// <summary>
        /// Null once no bell hangs: Find then yields null and the ?. stops there instead of
        /// throwing.
        /// </summary>
        private static GameObject Hung => Door.transform.Find("DoorBell")?.gameObject;

        /// <summary>The sounds of that clip playing now: (at the player's ear through the UI mixer, at that place).</summary>
        private static (int, int) Heard(string clip, Vector3 at)
        {
            // Sources are matched by GameObject name, so only those named after the clip count,
            // wherever they were spawned.
            AudioSource[] sounds = UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.name == clip).ToArray();
            // The first count is 2D sources sent to the "UI" mixer group; the second is fully 3D
            // sources standing exactly on the given point, the door's position in these tests.
            return (sounds.Count(s => s.spatialBlend == 0f && s.outputAudioMixerGroup.name == "UI"), sounds.Count(s => s.spatialBlend == 1f && s.transform.position == at));
        }

        /// <summary>A fresh round; the player walks up to the first door, is handed a bell and uses it.</summary>
        private static Item Hang(string player)
        {
            Game.Round();
            (Door.IsOpen, Door.IsMoving) = (false, false); // as a swing left by an earlier test ended
            PlayerController owner = Game.Player(player);
            owner.Item?.DestroyItem(); // the Chef's ladle
            // The player must stand at and face the door so that using the bell finds it.
            Game.Run("goto " + player + " Door 1", "look Door 1", "frames 2");
            Item bell = CustomItems.Spawn("DoorBellItem", owner.transform.position, Quaternion.identity);
            // Pre-increment, so the first bell is "Clochette 1".
            bell.name = "Clochette " + ++_count;
            Game.Run("interact " + player + " " + bell.name);
            owner.UseItem();
            // One frame lets the hanging take effect before the caller inspects the door.
            Game.Run("frames 1");
            return bell;
        }

        [Fact]
        public void ActiveBringsTheBellIntoThePoolWithItsPaintedIcon()
        {
            // A mark of 0 searches everything logged since start, so the load line written while
            // the mod was inactive is still found.
            Assert.True(Game.Logged(0, "Lycans Door Bell Item 1.0.1 chargé (actif=False)."));
            Assert.Equal("Door bell", CustomItems.NameOf("DoorBellItem"));
            Assert.Equal(64, CustomItems.IconOf("DoorBellItem").texture.width);
            Assert.False(Game.Pooled("DoorBellItem"));
            Setting<bool>("Active").Value = true;
            // The finally restores the inactive default even when the assertion fails, since other
            // tests expect the bell out of the pool.
            try { Assert.True(Game.Pooled("DoorBellItem")); }
            finally { Setting<bool>("Active").Value = false; }
        }

        [Fact]
        public void UsedBeforeADoorItHangsAGoldBellUnderItsTop()
        {
            Item bell = Hang("1");
            Assert.Null(Game.Player("1").Item);
            Bounds door = Door.GetComponent<Renderer>().bounds;
            // Example: a door renderer whose top is at 2.5 m puts the bell at 2.38 m, compared to
            // three decimals.
            Assert.Equal(door.max.y - 0.12f, Hung.transform.position.y, 3);
            Assert.Equal((true, 0.15f, Door.gameObject.layer), (Hung.GetComponent<SphereCollider>().isTrigger, Hung.GetComponent<SphereCollider>().radius, Hung.layer));

            // Far from any door the bell cannot be used.
            Game.Run("state Pregame");
            // Switching to Pregame removes the hung bell.
            Assert.Null(Hung);
            Game.Run("state Play");
            PlayerController alice = Game.Player("1");
            alice.Item?.DestroyItem();
            Item other = CustomItems.Spawn("DoorBellItem", alice.transform.position, Quaternion.identity);
            other.name = "Clochette " + ++_count;
            // Without a goto she stands before no door, so the press of Q leaves the very bell she
            // picked up in her hand.
            Game.Run("interact 1 " + other.name, "key Q");
            Assert.Same(other, alice.Item);
        }

        [Fact]
        public void AnotherPlayerOpeningTheDoorRingsForTheOwnerAndThoseNear()
        {
            Hang("1");
            Vector3 at = Door.transform.position;
            (int, int) before = Heard("DOORBELL", at);
            // The 30 frames let each swing finish, so the next interact finds the door at rest.
            Game.Run("interact 1 Door 1", "frames 30"); // the owner himself: no ring
            Assert.Equal(before, Heard("DOORBELL", at));
            Game.Run("interact 2 Door 1", "frames 30"); // closing it
            Assert.Equal(before, Heard("DOORBELL", at));
            // Only this opening, by someone other than the owner, rings: once for the owner
            // through the UI group and once at the door.
            Game.Run("interact 2 Door 1");
            Assert.True(Door.IsOpen);
            Assert.Equal((before.Item1 + 1, before.Item2 + 1), Heard("DOORBELL", at));
        }

        [Fact]
        public void TheOwnerTakesHisBellBackInHand()
        {
            Hang("1");
            PlayerController alice = Game.Player("1");
            Item held = CustomItems.Spawn("DoorBellItem", alice.transform.position, Quaternion.identity);
            held.name = "Clochette " + ++_count;
            Game.Run("interact 1 " + held.name);
            // She is still holding another bell, which must not block the take prompt on the hung
            // one.
            alice.UpdateRayCast(Hung, 2f);
            Assert.Equal("DOORBELL_UI_TAKE", GameManager.Instance.gameUI.Interaction);
            int bells = UnityEngine.Object.FindObjectsOfType<LycansMod.DoorBellItem.DoorBellItem>().Length;
            Game.Run("interact 1 DoorBell", "frames 1");
            Assert.Null(Hung);
            // Taking the bell back is not a door interaction, so the door stays shut.
            Assert.False(Door.IsOpen);
            Assert.IsType<LycansMod.DoorBellItem.DoorBellItem>(alice.Item);
            // A new instance goes to her hand, not the one she was holding.
            Assert.NotSame(held, alice.Item);
            Assert.Equal(bells + 1, UnityEngine.Object.FindObjectsOfType<LycansMod.DoorBellItem.DoorBellItem>().Length); // the one she held lies at her feet
        }

        [Fact]
        public void OthersRipItOffLoudlyOrASilentSaboteurQuietly()
        {
            // Both cases run in one test so they share Hang and the same assertions; Dispose
            // switches the saboteur off again afterwards.
            foreach (bool saboteur in new[] { false, true })
            {
                Game.Config<bool>("lycans.saboteur", "Général", "Active").Value = saboteur;
                Hang("2");
                Vector3 at = Door.transform.position;
                PlayerController alice = Game.Player("1");
                // The saboteur role is given through a delegate published in AppDomain data under
                // that key: element 1 of the array, called with the player's index and the role
                // value.
                if (saboteur) ((Action<int, int>)((object[])AppDomain.CurrentDomain.GetData("lycans.mods.roles.secondary"))[1])(alice.Index, (int)ExtendedRole.Saboteur);
                Game.Run("goto 1 Door 1");
                alice.UpdateRayCast(Hung, 2f);
                Assert.Equal(saboteur ? "DOORBELL_UI_SILENT" : "DOORBELL_UI_RIP", GameManager.Instance.gameUI.Interaction);
                (int, int) before = Heard("BELL_BREAK", at);
                Game.Run("interact 1 DoorBell", "frames 1");
                Assert.Null(Hung);
                // Only the 3D count at the door is checked: one more break sound when ripped
                // loudly, none when silent.
                Assert.Equal(before.Item2 + (saboteur ? 0 : 1), Heard("BELL_BREAK", at).Item2);
            }
        }

        [Fact]
        public void ANewGameClearsBellsAndOwners()
        {
            Hang("1");
            (int, int) before = Heard("DOORBELL", Door.transform.position);
            // A new game between hanging and opening drops both the bell and its owner, so player
            // 2's opening rings nothing.
            Game.Run("state Pregame", "state Play", "interact 2 Door 1");
            Assert.True(Door.IsOpen);
            Assert.Null(Hung);
            Assert.Equal(before, Heard("DOORBELL", Door.transform.position));
        }
    }
}
