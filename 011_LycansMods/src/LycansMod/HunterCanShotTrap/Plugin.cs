/*
 * Adds a rule that lets an aiming Hunter with a loaded gun break the trap they are pointing at.
 * Awake binds an on/off setting, registers the mod and the network router, then adds an
 * interaction step at priority 10. That step runs only while the setting is on and the game is in
 * the Play state, and marks the interaction handled when the shot is taken. TryBreakTrapWithShot
 * finds the Trap behind the target and hands the shot to a TrapRpcExtended on that trap, which
 * breaks it or asks the host to.
 */
using Fusion;
using UnityEngine;
using UnityEngine.Localization.Tables;

namespace LycansMod.HunterCanShotTrap
{
    [BepInEx.BepInPlugin(Guid, Name, Version)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "lycans.hunter-can-shot-trap";
        public const string Name = "Lycans Hunter Can Shot Trap";
        public const string Version = "1.0.3";
        public const string Status = "stable";

        /// <summary>Priorité de l'étape d'interaction.</summary>
        private const int Priority = 10;

        /// <summary>
        /// Read on every interaction, so a change made through the registry's setter lambda applies
        /// at the next attempt.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<bool> _enabled;

        private void Awake()
        {
            LycansMods.Shared.Log.Use(Logger);
            // When Guard returns false, Awake stops here: no setting is bound and no step is
            // registered, so the step lambda that reads _enabled never exists.
            if (!LycansMods.Shared.DevMode.Guard(this, Name, Status))
            {
                return;
            }

            _enabled = Config.Bind("Général", "Active", true, "Le Hunter peut casser un piège en visant/tirant.");

            LycansMods.Shared.ModRegistry.Register(Guid, "trap:hunter-shot");
            LycansMods.Shared.ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("rules", "Le chasseur peut détruire un piège en tirant dessus.")
                .Wiki(
                    "<b>Règle</b> · <b>Difficulté :</b> moyenne\n"
                    + "Le <b>chasseur peut tirer sur un piège</b> pour le détruire (et libérer le joueur pris dedans). Le tir s'entend.");
            LycansMods.Shared.ModConfigPanel.EnsureInstalled();
            // TrapBreakRouter carries the RPC that TrapRpcExtended uses when this peer lacks
            // authority over the trap.
            LycansMods.Shared.ModNetworkHub.Register<TrapBreakRouter>();

            // La demande passe par le cadre partagé.
            LycansMods.Shared.InteractRules.Before(Priority, Name, ctx =>
            {
                // The conditions are checked left to right, so a disabled mod or a non-Play state
                // never reaches the trap lookup.
                if (_enabled.Value
                    && GameManager.State.Current == GameState.EGameState.Play
                    && TryBreakTrapWithShot(ctx.Player))
                {
                    // Set whenever TryBreakTrapWithShot returns true, which includes the case
                    // where only a request was sent to the host.
                    ctx.Handled = true;
                }
            });

            Logger.LogInfo($"{Name} {Version} chargé.");
        }

        private bool TryBreakTrapWithShot(PlayerController self)
        {
            // All three must hold: Hunter role, aiming, and a loaded gun. Any one failing leaves
            // the interaction to the next step.
            if (self.Role != PlayerController.PlayerRole.Hunter
                || !self.IsAiming
                || !self.IsGunLoaded)
            {
                return false;
            }

            // The gun target is preferred, and the general target is used only when the gun target
            // is null.
            GameObject target = self._gunTargetObject != null ? self._gunTargetObject : self._targetObject;
            if (target == null)
            {
                return false;
            }

            // GetComponentInParent also finds the Trap when the target is a child object of the
            // trap.
            Trap trap = target.GetComponentInParent<Trap>();
            if (trap == null)
            {
                return false;
            }

            // The helper component is added on the first shot at a given trap and reused after
            // that.
            TrapRpcExtended rpc = trap.GetComponent<TrapRpcExtended>() ?? trap.gameObject.AddComponent<TrapRpcExtended>();
            return rpc.TryHandleShot(self);
        }
    }
}
