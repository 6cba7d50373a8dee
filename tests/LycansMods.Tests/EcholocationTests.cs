/*
 * Tests the echolocation potion. While it lasts, the drinker's camera shows only "EchoWire"
 * outlines on black, and sounds near him send pulses that light those outlines and add crosses to
 * a sonar mesh. Drink builds a fresh round with the player at (300, 0, 300), a box "Crate" at a
 * chosen distance, and the potion. Wire finds the outline for a given box centre, and Light reads
 * how bright it is. Done destroys the test's objects and cures, so the camera and wires are back
 * to normal for the next test. The sonar mesh is recognised by its fixed 64000 vertices, and
 * unused vertices sit at zero.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using LycansMod.EcholocationPotion;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LycansMods.Tests
{
    public class EcholocationTests
    {
        public EcholocationTests() => Game.Start();

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        private static PlayerController Me => Game.Player("1");

        /// <summary>A fresh round; the local player, away from the others' noise, has a crate (box collider) 9 m off and drinks the potion.</summary>
        private static GameObject Drink(float crateDistance = 9f)
        {
            // DestroyImmediate is needed: Destroy is deferred to the end of the frame, so Find
            // would keep returning the same crate and the loop would never end.
            for (GameObject old; (old = GameObject.Find("Crate")) != null;) Object.DestroyImmediate(old);
            Game.Cure();
            Game.Round();
            // Far from the other players, so their steps and voices send no pulses here.
            Me.transform.position = new Vector3(300f, 0f, 300f);
            Me.LocalCameraHandler.PovPlayer = Me;   // his own eyes (a test before may have left him spectating)
            var crate = new GameObject("Crate");
            // Example: the default 9 puts the crate's centre at (309, 0.7, 300).
            crate.transform.position = Me.transform.position + new Vector3(crateDistance, 0.7f, 0f);
            crate.AddComponent<BoxCollider>();
            Game.Drink("1", "EcholocationEffect");
            return crate;
        }

        /// <summary>The wire drawn for a box of that centre (the world's wires are in world space).</summary>
        private static Mesh Wire(Vector3 centre) => Object.FindObjectsOfType<MeshFilter>()
            .Where(m => m.name == "EchoWire" && m.sharedMesh.bounds.center == centre).Select(m => m.sharedMesh).SingleOrDefault();

        /// <summary>How lit the brightest stroke of a wire is (a few hundredths once faded out).</summary>
        private static float Light(Mesh wire) => wire.colors32.Max(c => c.a) / 255f;

        /// <summary>Ground under the local player, for the sonar's rays to hit.</summary>
        private static GameObject Floor()
        {
            var floor = new GameObject("Floor");
            // A 1 m thick box centred 0.5 m down has its top face at the player's feet, 80 m
            // across.
            floor.transform.position = Me.transform.position + Vector3.down * 0.5f;
            floor.AddComponent<BoxCollider>().size = new Vector3(80f, 1f, 80f);
            return floor;
        }

        private static void Done(params GameObject[] objects)
        {
            // Object.Destroy is deferred, so the objects are still present until the frame ends.
            foreach (GameObject o in objects) Object.Destroy(o);
            Game.Cure();
        }

        [Fact]
        public void DefinesTheEffectAndTellsWhoIsUnderIt()
        {
            // Defaults: active, 20 s, and a range setting of 1.
            Assert.Equal((true, 20, 1f), (Setting<bool>("Active").Value, Setting<int>("DureeSecondes").Value, Setting<float>("PorteeOndes").Value));
            Assert.Equal("Echolocation", Translations.Get("DUCK_EFFECT_ECHOLOCATION"));
            Assert.True(Game.Drawn("EcholocationEffect"));
            Setting<bool>("Active").Value = false;
            try { Assert.False(Game.Drawn("EcholocationEffect")); }
            finally { Setting<bool>("Active").Value = true; }
            Game.Drink("Bruno", "EcholocationEffect");
            EcholocationEffect effect = CustomEffect.LiveInstances<EcholocationEffect>().Single();
            Assert.Equal(("DUCK_EFFECT_ECHOLOCATION", 20f, new Color(0.35f, 0.85f, 1f)), (effect.translateKey, effect.duration, effect.color));
            // Active is per player: only the drinker is under it, until the cure ends it.
            Assert.True(Plugin.Active(Game.Player("Bruno")) && !Plugin.Active(Me));
            Game.Cure();
            Assert.False(Plugin.Active(Game.Player("Bruno")));
        }

        [Fact]
        public void TheDrinkersCameraSeesOnlyTheWiresOnBlackUntilTheEffectEnds()
        {
            Camera camera = Me.LocalCameraHandler.LocalCamera;
            int mask = camera.cullingMask;
            CameraClearFlags clear = camera.clearFlags;
            Color back = camera.backgroundColor;
            int mark = Game.Mark;
            GameObject crate = Drink();
            // Any outline gives the layer, since all wires share it.
            int layer = Object.FindObjectsOfType<MeshFilter>().First(m => m.name == "EchoWire").gameObject.layer;
            // Layers 0 to 7 are Unity's built-in ones, so the wires must sit on a user layer.
            Assert.InRange(layer, 8, 31);
            // The camera renders only the wire layer and clears to solid black.
            Assert.Equal((1 << layer, CameraClearFlags.SolidColor, Color.black), (camera.cullingMask, camera.clearFlags, camera.backgroundColor));
            Assert.True(Game.Logged(mark, "[Echolocation] Le monde disparaît (couche " + layer + ")."));
            Game.Run("frames 25");
            Assert.True(Light(Wire(crate.transform.position)) > 0.1f);   // the first 14 m pulse went past it

            // Each way out of the effect (a meeting, death, the cure) must restore all three saved
            // camera settings and remove every wire.
            foreach (string leave in new[] { "state Meeting", "kill 1", "cure" })
            {
                if (leave == "cure") Game.Cure(); else Game.Run(leave);
                Assert.Equal((mask, clear, back), (camera.cullingMask, camera.clearFlags, camera.backgroundColor));
                Assert.DoesNotContain(Object.FindObjectsOfType<MeshFilter>(), m => m.name == "EchoWire");
                // After a meeting or a death the potion is drunk again, so the next way out starts
                // from an active effect.
                if (leave != "cure") { Done(crate); crate = Drink(); }
            }
            Done(crate);
        }

        [Fact]
        public void CollidersNearbyBecomeWiresRescannedEveryTwoSeconds()
        {
            // Vertex i takes x, y and z from bits 0, 1 and 2 of i, giving a unit cube; the twelve
            // triangles cover its six faces.
            var mesh = new Mesh { vertices = Enumerable.Range(0, 8).Select(i => new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1)).ToArray() };
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            var rock = new GameObject("Rock");
            // This cube sits 30 m from the player, and its bounds centre is (300.5, 0.5, 330.5).
            rock.transform.position = new Vector3(300f, 0f, 330f);
            rock.AddComponent<MeshCollider>().sharedMesh = mesh;
            var far = new GameObject("Far");
            // 100 m away, which is beyond the scan, so it gets no wire.
            far.transform.position = new Vector3(400f, 0f, 300f);
            far.AddComponent<BoxCollider>();
            GameObject crate = Drink();
            // 24 vertices are 12 line segments of two points each.
            Assert.Equal(24, Wire(crate.transform.position).vertexCount);                      // 12 edges of the box
            // The diagonals shared by two coplanar triangles are dropped, leaving only the 12 cube
            // edges.
            Assert.Equal(24, Wire(new Vector3(300.5f, 0.5f, 330.5f)).vertexCount);               // its 12 sharp edges, no diagonals
            Assert.Null(Wire(far.transform.position));
            Mesh terrain = Object.FindObjectsOfType<MeshFilter>().Where(m => m.name == "EchoWire").Select(m => m.sharedMesh)
                .First(m => m.vertexCount > 1000 && m.vertexCount != 64000 && m.vertices.All(v => v.x % 2f == 0f && v.z % 2f == 0f));   // on the 2 m grid (not another mod's mesh)
            // Neighbouring grid points are 2 m apart.
            Assert.Equal(2f, Vector3.Distance(terrain.vertices[0], terrain.vertices[1]), 1);

            var late = new GameObject("Late");
            late.transform.position = Me.transform.position + new Vector3(-5f, 0.3f, 0f);
            late.AddComponent<BoxCollider>();
            Game.Run("frames 50");
            // After 50 frames no rescan has run yet, so the crate added 5 m behind is still
            // unseen.
            Assert.Null(Wire(late.transform.position));
            Game.Run("frames 60");
            // Within 60 more frames the rescan has found it.
            Assert.NotNull(Wire(late.transform.position));
            Done(rock, far, crate, late);
        }

        [Fact]
        public void ASoundNearbySendsAWaveAndSonarCrosses()
        {
            GameObject crate = Drink(20f), floor = Floor();
            Game.Run("frames 250");   // the first pulse has faded
            // The crate at 20 m and a count of the sonar's used vertices are the baseline.
            Mesh wire = Wire(crate.transform.position), sonar = Object.FindObjectsOfType<MeshFilter>().Single(m => m.sharedMesh.vertexCount == 64000).sharedMesh;
            int crosses = sonar.vertices.Count(v => v != Vector3.zero);
            Assert.True(Light(wire) < 0.02f);
            AudioManager.PlayPosition("DOOR_OPEN", Me.transform.position + Vector3.right * 60f, AudioManager.MixerTarget.SFX, 10f, 1f);
            Game.Run("frames 60");
            // A sound 60 m to the side leaves the crate dark.
            Assert.True(Light(wire) < 0.02f);    // too far from the camera to be heard
            AudioManager.PlayPosition("DOOR_OPEN", Me.transform.position + Vector3.right * 12f, AudioManager.MixerTarget.SFX, 10f, 1f);
            Game.Run("frames 20");
            // A sound 12 m to the side lights the crate at 20 m and adds crosses to the sonar.
            Assert.True(Light(wire) > 0.3f);
            Assert.True(sonar.vertices.Count(v => v != Vector3.zero) > crosses);
            Done(crate, floor);
        }

        [Fact]
        public void LootAndLooseItemsAreGoldAndGlowNearby()
        {
            Drink();
            // Loot on the current map that can still be taken; the player is placed 3 m from it.
            Loot loot = Object.FindObjectsOfType<Loot>().First(l => l.Available && l.GetMapID() == GameManager.Instance.MapID);
            Me.transform.position = loot.transform.position + Vector3.back * 3f;
            Game.Run("frames 250");
            MeshFilter wire = Object.FindObjectsOfType<MeshFilter>().Single(m => m.name == "EchoWire" && m.sharedMesh.bounds.center == loot.transform.position);
            Color32 glow = wire.sharedMesh.colors32.First();
            // Red over green over blue: a gold hue, and the non-zero alpha shows it is lit from 3
            // m.
            Assert.True(glow.a > 0 && glow.r > glow.g && glow.g > glow.b);   // gold, lit within 6 m
            loot.Available = false;
            Game.Run("frames 1");
            // Loot that is no longer available hides its wire the next frame.
            Assert.False(wire.gameObject.activeSelf);
            loot.Available = true;

            // An item with no owner lies loose on the map and carries its own wire as a child.
            Item item = Object.FindObjectsOfType<Item>().First(i => i.Owner == Fusion.PlayerRef.None);
            GameObject itemWire = item.GetComponentsInChildren<MeshFilter>(true).Single(m => m.name == "EchoWire").gameObject;
            Assert.True(itemWire.activeSelf);
            // Once Bruno claims the item, its wire hides.
            item.Rpc_ClaimItem(Game.Player("Bruno").Ref);
            Game.Run("frames 1");
            Assert.False(itemWire.activeSelf);
            Done();
        }

        [Fact]
        public void StepsVoiceAndHeartbeatSendPulses()
        {
            GameObject crate = Drink(), floor = Floor();
            Game.Run("frames 250");
            Mesh wire = Wire(crate.transform.position), sonar = Object.FindObjectsOfType<MeshFilter>().Single(m => m.sharedMesh.vertexCount == 64000).sharedMesh;
            // The crate at 9 m stays dark with the player standing still.
            Assert.True(Light(wire) < 0.02f);   // the heartbeat (7 m) does not reach it

            Me.IsTalking = true;
            int crosses = sonar.vertices.Count(v => v != Vector3.zero);
            // 50 frames of talking then stop, so pulses come only from that window.
            Game.Run("frames 50");
            Me.IsTalking = false;
            Assert.True(Light(wire) > 0.1f);
            // One voice pulse each 0.35 s (and a heartbeat), not one each frame: a few hundred crosses.
            Assert.InRange(sonar.vertices.Count(v => v != Vector3.zero) - crosses, 1, 4 * 1000);

            Game.Run("frames 250");
            Assert.True(Light(wire) < 0.02f);
            // Holding W for 30 frames makes steps, which light the crate again.
            Game.Run("hold W", "frames 30", "hold W off");
            Assert.True(Light(wire) > 0.1f);
            Done(crate, floor);
        }

        [Fact]
        public void OtherPlayersShowAsGhostsWhenHeard()
        {
            Drink();
            PlayerController bruno = Game.Player("Bruno");
            // 25 m ahead, far enough that his ghost stays hidden until he is heard.
            bruno.transform.position = Me.transform.position + Vector3.forward * 25f;
            Game.Run("frames 250");
            GameObject ghost = bruno.GetComponentsInChildren<MeshFilter>(true).Single(m => m.name == "EchoGhost").gameObject;
            Assert.False(ghost.activeSelf);
            bruno.IsTalking = true;
            // One frame of his voice shows his ghost.
            Game.Run("frames 1");
            bruno.IsTalking = false;
            Assert.True(ghost.activeSelf);
            Game.Run("frames 250");
            // After 250 quiet frames the ghost hides again.
            Assert.False(ghost.activeSelf);
            // Ten 0.1 m moves, 1 m in all, are enough steps to show the ghost again.
            for (int i = 0; i < 10; i++) { bruno.transform.position += Vector3.right * 0.1f; Game.Run("frames 1"); }
            Assert.True(ghost.activeSelf);
            Done();
        }
    }
}
