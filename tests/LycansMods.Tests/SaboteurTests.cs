/*
 * Tests the Saboteur secondary role end to end. Most tests make the local player, player "1", the
 * Saboteur. They drive aim and keys through Game.Run scripts, then check the networked
 * SaboteurState, the portal's timer and crack objects, the campfire flames and the loot. A portal
 * is first rigged, which changes nothing visible. Triggering then raises the level of every rigged
 * portal, clears the rigging and starts a recharge. Dispose runs after each test and switches the
 * role off, releases F, closes any open panel and resets the aim, so the next test starts from
 * neutral input.
 */
using System;
using System.Linq;
using Fusion;
using LycansMod.Saboteur;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class SaboteurTests : IDisposable
    {
        private const int Arch = 1; // "Portal 1" (x = 30 m): second in the mod's order (by x, then z)

        public SaboteurTests() => Game.Start();

        public void Dispose()
        {
            Active.Value = false; // off by default
            Game.Run("hold F off");
            if (CursorControl.AnyPanelOpen) Game.Run("key Escape"); // the admin window
            Game.Run("look 0 0");
        }

        private static BepInEx.Configuration.ConfigEntry<bool> Active => Game.Config<bool>("lycans.saboteur", "Général", "Active");
        /// <summary>
        /// The state is a component on the hub's carrier object and is looked up again on every
        /// access.
        /// </summary>
        private static SaboteurState State => ModNetworkHub.Carrier.GetComponent<SaboteurState>();
        private static GameUI Ui => GameManager.Instance.gameUI;
        private static Portal Portal => GameObject.Find("Portal 1").GetComponent<Portal>();
        private static ParticleSystem Flames => GameObject.Find("Campfire 1").transform.Find("Flames").GetComponent<ParticleSystem>();
        private static int Cracks => Portal.GetComponentsInChildren<Transform>().Count(t => t.name == "SaboteurCrack");

        private static void SetSecondary(PlayerController player, ExtendedRole role)
            => ((Action<int, int>)((object[])AppDomain.CurrentDomain.GetData("lycans.mods.roles.secondary"))[1])(player.Index, (int)role);

        /// <summary>A round with the role on, the local player (whose aim and keys the game follows) the Saboteur, in human form.</summary>
        private static PlayerController LocalSaboteur()
        {
            // The role must be active before the round so that it exists. The secondary is then
            // forced after the draw, overriding whatever was drawn.
            Active.Value = true;
            Game.Round();
            PlayerController local = LycansGame.Player("1");
            SetSecondary(local, ExtendedRole.Saboteur);
            return local;
        }

        /// <summary>Holds the secondary interaction (F) for that many frames (50 a second).</summary>
        private static void Hold(int frames) => Game.Run("hold F", "frames " + frames, "hold F off", "frames 1");

        private static void RigPortal()
        {
            // One frame after aiming lets the interaction prompt update before it is checked.
            Game.Run("goto 1 Portal 1", "look Portal 1", "frames 1");
            Assert.Equal("SABOTEUR_UI_PORTAL", Ui.Interaction);
            // F is held for 20 frames so the progress text can be seen mid-hold. Hold then keeps
            // it down for 140 more frames: 160 frames, or 3.2 s at 50 a second, before release.
            Game.Run("hold F", "frames 20");
            Assert.Contains(Translations.Text("Tu piège le portail… (maintiens la touche)", "Rigging the portal… (hold the key)"), GUI.Shown);
            Hold(140);
        }

        private static void ExpireTimer()
        {
            // A zero-second timer expires at once. Two frames let the portal react and start its
            // next timer.
            Portal.ActivationTimer = TickTimer.CreateFromSeconds(LycansGame.Runner, 0f);
            Game.Run("frames 2");
        }

        [Fact]
        public void AWolfCanBeDrawnSaboteur()
        {
            Active.Value = true;
            Game.Round();
            PlayerController wolf = LycansGame.Players.Single(p => p.Role == PlayerController.PlayerRole.Wolf);
            // Nothing is forced here, so the round's only wolf must be drawn Saboteur. Spectating
            // must then show the role after the " · " separator.
            Assert.Equal(ExtendedRole.Saboteur, ExtendedRoles.GetSecondary(wolf));
            Game.Run("spectate " + wolf.PlayerData.Username);
            Assert.Contains(" · " + Translations.Get("ROLE_SABOTEUR") + ")", Ui.spectatedUsername.text);
        }

        [Fact]
        public void HoldingOnAnArchRigsItUnseen()
        {
            LocalSaboteur();
            RigPortal();
            // Rigging arms the arch but leaves its level at 0 with no cracks, so nobody can see
            // it.
            Assert.True(State.Armed(Arch));
            Assert.Equal(0, State.PortalLevel(Arch));
            Assert.Equal(0, Cracks);
        }

        [Fact]
        public void TriggeringDamagesTheRiggedArchesThenRecharges()
        {
            LocalSaboteur();
            RigPortal();
            Game.Run("look 0 -80", "frames 1"); // at the sky
            Assert.Equal("SABOTEUR_UI_TRIGGER", Ui.Interaction);
            // After one arch has been rigged, the trigger prompt carries the single argument 1.
            Assert.Equal(new object[] { 1 }, Ui.InteractionArgs);
            Hold(80);

            // The 80-frame hold raised the arch to level 1 and cleared every armed bit. The
            // remaining recharge must fall between 100 and 120.
            Assert.Equal(1, State.PortalLevel(Arch));
            Assert.Equal(0, State.ArmedBits);
            Assert.InRange(State.CooldownLeft, 100f, 120f);

            // Rigging still works during the recharge, but aiming at the sky now shows the
            // recharge prompt instead of the trigger.
            RigPortal(); // rigged again while the power recharges
            Game.Run("look 0 -80", "frames 1");
            Assert.Equal("SABOTEUR_UI_RECHARGE", Ui.Interaction);
        }

        [Fact]
        public void DamagedArchesOpenLaterAndCloseSoonerBrokenOnesNeverOpen()
        {
            LocalSaboteur();
            // F10 opens the admin window, and the button damages the aimed arch by one level
            // without any rigging.
            Game.Run("goto 1 Portal 1", "look Portal 1", "key F10", "click Abîmer le portail visé");
            ExpireTimer(); // opens
            Assert.True(Portal.Active);
            // A level-1 arch must open with 13.5 to 14 s left, and after closing it must stay shut
            // for 209.5 to 210 s.
            Assert.InRange(Portal.ActivationTimer.RemainingTime(LycansGame.Runner).Value, 13.5f, 14f);
            ExpireTimer(); // closes
            Assert.InRange(Portal.ActivationTimer.RemainingTime(LycansGame.Runner).Value, 209.5f, 210f);

            // The second button breaks the arch. After its timer expires it stays inactive, and 15
            // frames let the cracks appear.
            Game.Run("click Portail visé hors service", "key Escape");
            ExpireTimer();
            Game.Run("frames 15");
            Assert.False(Portal.Active);
            Assert.Equal(6 + 20, Cracks); // six shown at level 1, all 26 made
            Assert.Equal(26, Portal.GetComponentsInChildren<Transform>().Count(t => t.name == "SaboteurCrack" && t.gameObject.activeSelf));
        }

        [Fact]
        public void SmotheredFireThinsTheLootAroundAndAnyoneRelightsIt()
        {
            PlayerController local = LocalSaboteur();
            // The baseline emission is read before smothering, so both flame checks compare
            // against this fire's own rate.
            float rate = Flames.emission.rateOverTimeMultiplier;
            var percent = Game.Config<int>("lycans.saboteur", "Feux de camp", "LootEnMoinsPourcent");
            Game.Run("goto 1 Campfire 1", "look Campfire 1", "frames 1");
            Assert.Equal("SABOTEUR_UI_FIRE", Ui.Interaction);
            Hold(160);
            Game.Run("frames 15");
            // After 160 frames of holding, the flames must drop to 15% of the baseline.
            Assert.Equal(rate * 0.15f, Flames.emission.rateOverTimeMultiplier, 0.01f);

            // At 100%, thinning becomes certain. Every loot within 25 m of the fire is unavailable
            // and every loot farther out is available: a loot at 10 m is off, one at 30 m is on.
            // The setting goes back to 60 in finally.
            percent.Value = 100;
            try { GameManager.Instance.UpdateLoot(false); } finally { percent.Value = 60; } // the game's loot refresh
            Loot[] loot = UnityEngine.Object.FindObjectsOfType<Loot>();
            Vector3 fire = GameObject.Find("Campfire 1").transform.position;
            Assert.All(loot, l => Assert.Equal(Vector3.Distance(l.transform.position, fire) > 25f, (bool)l.Available));

            // As a plain Villager, the local player must see the relight prompt. Holding it
            // restores the original rate.
            SetSecondary(local, ExtendedRole.Villager);
            Game.Run("frames 1");
            Assert.Equal("SABOTEUR_UI_RELIGHT", Ui.Interaction);
            Hold(160);
            Game.Run("frames 15");
            Assert.Equal(rate, Flames.emission.rateOverTimeMultiplier, 0.01f);
        }

        [Fact]
        public void OtherPlugInsSeeTheSaboteurAndItsPortals()
        {
            PlayerController local = LocalSaboteur();
            // RoleHooks is what other plug-ins read. It exposes a damage of 30 and places arch 1
            // at (30, 0, 0).
            Assert.True(RoleHooks.IsSilentSaboteur(local));
            Assert.Equal(30, RoleHooks.SaboteurDamage);
            Assert.Equal(new Vector3(30f, 0f, 0f), RoleHooks.PortalPosition(Arch));

            Game.Run("goto 1 Portal 1", "look Portal 1", "key F10", "click Abîmer le portail visé", "key Escape");
            // DamagedPortalNear returns the index of a damaged arch near the player. Once
            // RepairPortal resets the level to 0, it returns -1.
            Assert.Equal(Arch, RoleHooks.DamagedPortalNear(local));
            RoleHooks.RepairPortal(Arch);
            Assert.Equal(0, State.PortalLevel(Arch));
            Assert.Equal(-1, RoleHooks.DamagedPortalNear(local));
        }

        [Fact]
        public void PickingALockFreezesThePickerWeakensTheLockAndAMissIsHeard()
        {
            PlayerController local = LocalSaboteur();
            Door door = GameObject.Find("Door 1").GetComponent<Door>();
            // The door is forced closed and locked with 80 lock points. The finally unlocks it so
            // other tests find it usable.
            door.IsOpen = false;
            door.IsLocked = true;
            door.LockHp = 80;
            try
            {
                Game.Run("goto 1 Door 1", "look Door 1", "interact 1 Door 1");
                // Starting the pick must freeze the picker.
                Assert.False(local.IsCanMove());
                // One notch hit takes the lock from 80 to 64.
                ActionRequests.Request("saboteur.lockhit", local, 0, door.transform.position); // a notch hit, as the minigame reports it
                Assert.Equal(64, door.LockHp);

                // Pressing Space 35 frames in counts as a miss. A DOOR_HIT_ sound must play at the
                // door, the picker must be freed, and the lock must stay at 64.
                Game.Run("frames 35", "key Space"); // the pick has only just started: not in the notch
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.name.StartsWith("DOOR_HIT_") && s.transform.position == door.transform.position);
                Assert.True(local.IsCanMove());
                Assert.Equal(64, door.LockHp);
            }
            finally { door.IsLocked = false; }
        }

        [Fact]
        public void AdminTabRigsTriggersRechargesRepairsSmothersAndResets()
        {
            LocalSaboteur();
            // Each admin button maps to one state change. This one arms the aimed arch, the next
            // raises rigged arches to level 1, then the recharge is zeroed and the level is
            // repaired back to 0.
            Game.Run("goto 1 Portal 1", "look Portal 1", "key F10", "click Piéger le portail visé");
            Assert.True(State.Armed(Arch));
            Game.Run("click Déclencher les pièges");
            Assert.Equal(1, State.PortalLevel(Arch));
            Game.Run("click Recharger le pouvoir");
            Assert.Equal(0f, State.CooldownLeft);
            Game.Run("click Réparer le portail visé", "key Escape");
            Assert.Equal(0, State.PortalLevel(Arch));

            Game.Run("goto 1 Campfire 1", "look Campfire 1", "key F10", "click Étouffer le feu visé");
            // Smothering the aimed Campfire 1 sets FireOut(1). The reset button must relight it.
            Assert.True(State.FireOut(1));
            Game.Run("click Tout remettre à neuf", "key Escape");
            Assert.False(State.FireOut(1));
        }

        [Fact]
        public void BackToPregameRestoresTheWorld()
        {
            LocalSaboteur();
            float rate = Flames.emission.rateOverTimeMultiplier;
            Game.Run("goto 1 Campfire 1", "look Campfire 1");
            Hold(160);
            Game.Run("goto 1 Portal 1", "look Portal 1", "key F10", "click Abîmer le portail visé", "key Escape", "frames 15");
            Assert.True(Cracks > 0);

            // Returning to Pregame must remove every crack, restore the flame rate, clear the arch
            // level and relight both fires.
            Game.Run("state Pregame", "frames 1");
            Assert.Equal(0, Cracks);
            Assert.Equal(rate, Flames.emission.rateOverTimeMultiplier, 0.01f);
            Assert.Equal(0, State.PortalLevel(Arch));
            Assert.False(State.FireOut(0) || State.FireOut(1));
        }
    }
}
