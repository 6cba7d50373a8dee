/*
 * Lets mod rules steer player movement through two hooks. CanMoveCore wraps
 * PlayerController.IsCanMove: a rule result of 1 forces true, 2 forces false, and anything else
 * defers to the game. MovementCore replaces CharacterMovementHandler.FixedUpdateNetwork without
 * ever calling orig. It redoes button handling, death, teleport, rotation and velocity itself,
 * with a before-hook that may rewrite the input axes and the speed multiplier, and an after-hook
 * at the end of the tick. Each class keeps one Data dictionary, reused on every call instead of
 * allocating a new one.
 */
using System.Collections.Generic;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Core
{
    /// <summary>
    /// Droit de bouger (CanMove) : les règles des mods peuvent l'accorder
    /// ou le retirer ; sans avis, le code d'origine reste identique.
    /// </summary>
    internal static class CanMoveCore
    {
        private static readonly IDictionary<string, object> Data =
            CanMoveRules.NewData();

        public static void Install()
        {
            // Appliqué sur l'hôte, où les mods enregistrent leurs règles.
            On.PlayerController.IsCanMove += (orig, self) =>
            {
                // A null player skips the rules and gets the game's own answer.
                if (self == null)
                {
                    return orig(self);
                }

                // Any result other than 1 or 2 leaves the game's check unchanged.
                switch (CanMoveRules.Run(Data, self))
                {
                    case 1:
                        return true;
                    case 2:
                        return false;
                    default:
                        return orig(self);
                }
            };
        }
    }

    /// <summary>
    /// FixedUpdateNetwork : calcul du déplacement. Les entrées sont
    /// transmises aux mods via HookPipeline ("Data") :
    ///  - Data["values"] : intention du joueur (x, y) et multiplicateur de
    ///    vitesse, modifiables.
    ///
    /// Le déplacement du jeu d'origine est reproduit ici avec les valeurs
    /// retenues par les mods.
    /// </summary>
    internal static class MovementCore
    {
        /// <summary>
        /// Shared by every player and every tick. MovementRules.Reset refills it before each hook
        /// run.
        /// </summary>
        private static readonly IDictionary<string, object> Data =
            MovementRules.NewData();

        public static void Install()
        {
            // orig is never invoked, so the game's own movement body does not run. Anything it did
            // must be reproduced in the handler.
            On.CharacterMovementHandler.FixedUpdateNetwork += OnFixedUpdateNetwork;
        }

        private static void OnFixedUpdateNetwork(
            On.CharacterMovementHandler.orig_FixedUpdateNetwork orig,
            CharacterMovementHandler self)
        {
            NetworkInputData data;
            // When no input is available for this object on this tick, nothing runs: no buttons,
            // no movement and no after-hook.
            if (self.GetInput(out data) == false)
            {
                return;
            }

            // --- Boutons ---
            NetworkButtons pressed = data.buttons.GetPressed(self.ButtonsPrevious);

            // GetPressed keeps only buttons that are down now but were not in ButtonsPrevious, so
            // a held button acts once.
            bool interact = pressed.IsSet(Buttons.Interact);
            bool grab = pressed.IsSet(Buttons.Grab);
            bool action0 = pressed.IsSet(Buttons.Action0);
            bool action1 = pressed.IsSet(Buttons.Action1);
            bool useItem = pressed.IsSet(Buttons.UseItem);

            self._sprinting = data.sprinting;

            // Appui sur sprint
            bool sprint = data.buttons.WasPressed(self.ButtonsPrevious, Buttons.Sprint);

            // Interact and Grab share InteractInput. The bool tells them apart, so a Grab alone
            // passes false.
            if (interact || grab)
            {
                self._playerController.InteractInput(interact);
            }

            // Action0 passes true and Action1 passes false to the same call.
            if (action0 || action1)
            {
                self._playerController.ActionInput(action0);
            }

            if (useItem)
            {
                self._playerController.UseItem();
            }

            // Stored after the press checks but before the early returns, so the death and
            // teleport branches still keep the press history current.
            self.ButtonsPrevious = data.buttons;

            // --- Mort : pas de déplacement ---
            if (self._playerController.IsDead)
            {
                // A zero move stops the dead player. The return comes before any hook, so mods are
                // not notified for dead players.
                self._networkCharacterControllerPrototypeCustom.Move(Vector3.zero, 1f);
                return;
            }

            // --- Téléportation en attente : le jeu skippe tout le reste ---
            if (self.TeleportData.IsNone == false)
            {
                // The teleport tick runs only the after-hook, with zero inputs and teleportPhase
                // set, so mods can observe it but cannot cancel it.
                ApplyTeleport(self);
                self._playerController.UpdateAnchorRotation(data.aimForwardVector);

                // Notifié aux mods, sans annulation possible
                MovementRules.Reset(
                    Data,
                    self,
                    self._playerController,
                    0f, 0f, 0f, teleportPhase: true);
                HookPipeline.RunAfter("CharacterMovementHandler.FixedUpdateNetwork", Data);
                return;
            }

            float inputX = data.movementInput.x;
            float inputY = data.movementInput.y;

            // CanMove : un input nul suffit quand le personnage ne peut pas
            // bouger.
            if (self._playerController.IsCanMove() == false)
            {
                // When the player cannot move, the input is zeroed and UpdateMovementAction is
                // skipped, so the walk or sprint state stays as it was.
                inputX = 0f;
                inputY = 0f;
            }
            else
            {
                // --- Action de mouvement (jeu d'origine) ---
                self.UpdateMovementAction(sprint);
            }

            if (self._playerController.IsClimbing)
            {
                // While climbing, only the vertical axis is used, which drives the climb below.
                inputX = 0f;
            }

            // Facing follows the aim except while voting or climbing. A zero aim vector is skipped
            // because it gives no direction to face.
            if (self._playerController.IsVoting == false
                && self._playerController.IsClimbing == false
                && data.aimForwardVector != Vector3.zero)
            {
                self.transform.forward = data.aimForwardVector;
            }

            // Le personnage ne pivote pas sur X
            Quaternion rotation = self.transform.rotation;
            // Keeps yaw and roll and removes any pitch.
            rotation.eulerAngles = new Vector3(0, rotation.eulerAngles.y, rotation.eulerAngles.z);
            self.transform.rotation = rotation;

            // --- Calcul des trois entrées du jeu d'origine ---
            MovementRules.Reset(
                Data,
                self,
                self._playerController,
                inputX,
                inputY,
                ComputeBaseSpeedMultiplier(self._playerController),
                teleportPhase: false);

            // Les mods redéfinissent l'intention et le multiplicateur.
            // Annulation : uniquement ce mouvement, les valeurs modifiées
            // sont oubliées.
            if (HookPipeline.RunBefore("CharacterMovementHandler.FixedUpdateNetwork", Data))
            {
                // A cancelled tick still updates the anchor rotation. It skips UpdateIsMoving,
                // Move, the animation and the after-hook, so the velocity fields keep last tick's
                // values.
                self._playerController.UpdateAnchorRotation(data.aimForwardVector);
                return;
            }

            // Le jeu reçoit les modifications et finalise ce qui suit.
            float[] values = (float[])Data["values"];
            // Index 0 is x, 1 is y and 2 is the multiplier. They are read after the before-hook so
            // mod edits take effect.
            inputX = values[0];
            inputY = values[1];
            float finalMul = values[2];

            self._playerController.UpdateIsMoving(inputX != 0 || inputY != 0);

            if (self._playerController.IsClimbing == false)
            {
                Vector3 combined = (self.transform.forward * inputY
                    + self.transform.right * inputX);
                // Normalizing makes diagonal input no faster than straight input. Speed reaches
                // Move only through finalMul.
                combined.Normalize();

                // 8.9 fois accélérer
                self._xVelocity = Maths.Lerp(
                    self._xVelocity,
                    inputX * self._networkCharacterControllerPrototypeCustom.maxSpeed * finalMul,
                    self.Runner.DeltaTime * 8.9f);

                // The lerp factor is DeltaTime × 8.9: at 60 ticks per second, t ≈ 0.148, so each
                // tick closes about 15% of the gap. Both velocity fields only feed animation
                // parameters.
                self._yVelocity = Maths.Lerp(
                    self._yVelocity,
                    inputY * self._networkCharacterControllerPrototypeCustom.maxSpeed * finalMul,
                    self.Runner.DeltaTime * 8.9f);

                self._networkCharacterControllerPrototypeCustom.Move(combined, finalMul);

                self._playerController.UpdateAnimation(CharacterMovementHandler.VelocityX, self._xVelocity);
                self._playerController.UpdateAnimation(CharacterMovementHandler.VelocityY, self._yVelocity);
            }
            else
            {
                // 8.9 fois accélérer
                self._yVelocity = Maths.Lerp(
                    self._yVelocity,
                    inputY * self._networkCharacterControllerPrototypeCustom.maxSpeed * finalMul * 0.25f,
                    self.Runner.DeltaTime * 8.9f);

                // Climbing uses a quarter of the multiplier. At the normal base of 2 the climb
                // gets 0.5, and the animation target shrinks by the same factor.
                self._playerController.UpdateAnimation(CharacterMovementHandler.VelocityY, self._yVelocity);

                self._networkCharacterControllerPrototypeCustom.Climb(
                    Vector3.up * inputY,
                    finalMul * 0.25f);
            }

            self._playerController.UpdateAnchorRotation(data.aimForwardVector);
            // Reached only on the full path, after the movement is applied, so mods see this
            // tick's result.
            HookPipeline.RunAfter("CharacterMovementHandler.FixedUpdateNetwork", Data);
        }

        /// <summary>
        /// Multiplicateur de base du jeu d'origine :
        /// lent 1, normal 2, rapide 3.5, loup +WolfSpeed %, potion de vitesse x1.75.
        /// </summary>
        private static float ComputeBaseSpeedMultiplier(PlayerController player)
        {
            // MovementAction 2 gives 3.5, 1 gives 1, and any other value keeps 2. Example: action
            // 2 on a wolf with WolfSpeed 20 and the bonus speed effect gives 3.5 × 1.2 × 1.75 =
            // 7.35.
            float speed = 2f;

            if (player.MovementAction == 2)
            {
                speed = 3.5f;
            }
            else if (player.MovementAction == 1)
            {
                speed = 1f;
            }

            if (player.IsWolf)
            {
                speed *= 1f + GameManager.Instance.WolfSpeed / 100f;
            }

            speed *= player.PlayerEffectManager.BonusSpeed ? 1.75f : 1f;

            return speed;
        }

        /// <summary>
        /// Applique la téléportation en attente, puis la remet à zéro.
        /// </summary>
        private static void ApplyTeleport(CharacterMovementHandler self)
        {
            // Position and rotation are written straight to the transform, with no movement or
            // collision.
            self._playerController.transform.position = self.TeleportData.Position;
            self._playerController.transform.rotation = self.TeleportData.Rotation;

            // Only the state authority sends the look reset RPC, so it is sent once and not by
            // every peer.
            if (self.HasStateAuthority)
            {
                if (self.TeleportData.ResetLook)
                {
                    self._playerController.Rpc_UpdateRotation();
                }
            }

            // Cleared so the teleport is applied on a single tick only.
            self.TeleportData = NetworkTeleportData.None;
        }
    }
}
