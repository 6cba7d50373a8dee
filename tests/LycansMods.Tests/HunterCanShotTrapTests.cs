/*
 * Tests the mod that lets an aiming hunter shoot a trap. An empty trap is destroyed; for a trap
 * holding a player, its timer is reset so the player is freed; either way the bullet is spent. Aim
 * sets each case up: it starts a round, makes player 1 a hunter, replaces every trap with one
 * placed ahead and aims at it. Then the interact input is pressed. With the runner acting as a
 * client, the shot becomes a request to the host, and the host-side RPC checks distance, role and
 * sender. Settings that a test changes are restored in finally blocks, because all tests share one
 * session.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.HunterCanShotTrap;
using LycansMods.Shared;
using UnityEngine;
using Xunit;
using ShotPlugin = LycansMod.HunterCanShotTrap.Plugin;

namespace LycansMods.Tests
{
    public class HunterCanShotTrapTests
    {
        public HunterCanShotTrapTests() => Game.Start();

        private static ConfigEntry<bool> Active => Game.Config<bool>(ShotPlugin.Guid, "Général", "Active");

        /// <summary>A fresh round; the local player is a hunter with a loaded gun, looking and aiming (right mouse) at a
        /// trap 3 m ahead at eye height (the only one), which holds Bruno if asked.</summary>
        private static Trap Aim(bool holding = false)
        {
            Game.Round();
            PlayerController alice = Game.Player("1");
            alice.Role = PlayerController.PlayerRole.Hunter;
            GameManager game = GameManager.Instance;
            // Removing earlier traps leaves the spawned one as the only possible target.
            foreach (Trap old in Object.FindObjectsOfType<Trap>()) game.Runner.Despawn(old.Object);
            Trap prefab = game.spawnableItemPrefabs.OfType<TrapItem>().First().trapPrefab;
            Trap trap = game.Runner.Spawn(prefab, alice.transform.position + new Vector3(0f, 1.6f, 3f), Quaternion.identity);
            trap.name = "Piège visé";
            // Bruno's collider entering the trap is what catches him.
            if (holding) trap.OnTriggerEnter(Game.Player("Bruno").GetComponent<Collider>());
            // Mouse1 is the right button for aiming; two frames let the game pick the gun's
            // target.
            Game.Run("look Piège visé", "key Mouse1", "frames 2");
            Assert.True(alice.IsAiming && alice.IsGunLoaded);
            Assert.Same(trap.gameObject, alice._gunTargetObject);
            return trap;
        }

        [Fact]
        public void LoadsWithItsSettingPanelAndRouter()
        {
            // Mark 0 searches the whole log since the plug-ins loaded.
            Assert.True(Active.Value);
            Assert.Contains("trap:hunter-shot", ModRegistry.AllCapabilities());
            Assert.Equal("rules", ModConfigRegistry.Sections.Single(s => s.ModName == ShotPlugin.Name).ChapterId);
            Assert.NotNull(ModNetworkHub.Carrier.GetComponent<TrapBreakRouter>());
            Assert.True(Game.Logged(0, "Lycans Hunter Can Shot Trap 1.0.3 chargé."));
        }

        [Fact]
        public void ShootingAnEmptyTrapDestroysItAndSpendsTheBullet()
        {
            Trap trap = Aim();
            int mark = Game.Mark;
            Game.Run("key E", "frames 1");
            // A destroyed Unity object compares equal to null.
            Assert.True(trap == null);
            Assert.False(Game.Player("1").IsGunLoaded);
            Assert.True(Game.Logged(mark, "[TrapRpcExtended] Piège détruit."));
        }

        [Fact]
        public void ShootingATrapHoldingAPlayerFreesHimAndSpendsTheBullet()
        {
            Trap trap = Aim(holding: true);
            PlayerController alice = Game.Player("1"), bruno = Game.Player("Bruno");
            Assert.True(bruno.IsTrapped);
            int mark = Game.Mark;
            // The shot acts at once: the trap remains with its timer expired, and Bruno is
            // released on the next frame.
            alice.InteractInput(true); // the interact button
            Assert.True(trap != null && !alice.IsGunLoaded && trap.TrappedTimer.Expired(trap.Runner));
            Assert.True(Game.Logged(mark, "[TrapRpcExtended] Minuteur du piège remis à 0."));
            Game.Run("frames 1");
            Assert.False(bruno.IsTrapped);
        }

        [Fact]
        public void WithoutAuthorityTheShotAsksTheHostWhichChecksTrapAndShooter()
        {
            Trap trap = Aim();
            PlayerController alice = Game.Player("1");
            var runner = LycansGame.Runner;
            int mark = Game.Mark;
            // Restored in finally so the later tests keep host authority.
            runner.AsClient = true;
            try { alice.InteractInput(true); } // sent, and the client's own copy of the RPC does nothing
            finally { runner.AsClient = false; }
            Assert.True(Game.Logged(mark, "[TrapRpcExtended] Demande de casse envoyée à l'autorité."));
            Assert.True(trap != null && alice.IsGunLoaded);

            // On the host: a trap too far, a shooter who is no hunter, the hunter named by another player, then the valid request.
            TrapBreakRouter.Rpc_RequestBreakTrap(runner, trap.transform.position + Vector3.right * 2f, alice.Ref);
            PlayerController other = LycansGame.Players.First(p => p.Role != PlayerController.PlayerRole.Hunter);
            TrapBreakRouter.Rpc_RequestBreakTrap(runner, trap.transform.position, other.Ref);
            // A valid hunter, but named in a request sent by another player, is refused.
            TrapBreakRouter.Rpc_RequestBreakTrap(runner, trap.transform.position, alice.Ref, new Fusion.RpcInfo { Source = other.Ref });
            Assert.True(Game.Logged(mark, "aucun piège proche") && Game.Logged(mark, "tireur invalide"));
            Game.Run("frames 1");
            // None of the three refused requests broke the trap or spent the bullet.
            Assert.True(trap != null && alice.IsGunLoaded);
            TrapBreakRouter.Rpc_RequestBreakTrap(runner, trap.transform.position + Vector3.right, alice.Ref);
            Game.Run("frames 1");
            Assert.True(trap == null && !alice.IsGunLoaded);
            Assert.True(Game.Logged(mark, "[TrapBreakRouter] Rpc_RequestBreakTrap handled=True trap=Piège visé"));
        }

        [Fact]
        public void OtherwiseTheGameHandlesTheInteractionAsUsual()
        {
            PlayerController alice = Game.Player("1");
            // Active off, or another phase: the game fires its shot, the trap stays.
            Trap trap = Aim();
            Active.Value = false;
            try { alice.InteractInput(true); }
            finally { Active.Value = true; }
            Assert.True(trap != null && !alice.IsGunLoaded);
            trap = Aim();
            // In a meeting the mod stands aside: the game's own shot spends the bullet and the
            // trap stays.
            Game.Run("state Meeting");
            alice.InteractInput(true);
            Assert.True(trap != null && !alice.IsGunLoaded);
            // Not aiming, or not a hunter: nothing happens to the trap.
            trap = Aim();
            alice.IsAiming = false;
            alice.InteractInput(true);
            alice.IsAiming = true;
            // Player 1 stays a villager until the next Aim, which makes him a hunter again.
            alice.Role = PlayerController.PlayerRole.Villager;
            alice.InteractInput(true);
            Assert.True(trap != null && alice.IsGunLoaded);
        }
    }
}
