// Stand-in for the game's Managers.InputManager: the player's input actions read from the keyboard and mouse
// (the host sets their state): move with WASD, interact with E, the secondary interaction with F, the gun with the
// right mouse button (a wolf's transformation too), the item with Q, run with left shift.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Managers
{
    public enum InputActionName
    {
        None,
        /// <summary>The primary interaction (kill, open, take).</summary>
        Interact,
        /// <summary>The secondary interaction (vote).</summary>
        Interact2,
        /// <summary>The hunter's gun.</summary>
        AIM,
        /// <summary>The held item.</summary>
        ItemAction,
    }

    public partial class InputManager : MonoBehaviour
    {
        public static InputManager Instance { get; private set; }

        private readonly Dictionary<InputActionName, InputAction> _actions = new Dictionary<InputActionName, InputAction>
        {
            [InputActionName.Interact] = new InputAction("Interact", "<Keyboard>/e"),
            [InputActionName.Interact2] = new InputAction("Interact2", "<Keyboard>/f"),
            [InputActionName.AIM] = new InputAction("Aim", "<Mouse>/rightButton"),
            [InputActionName.ItemAction] = new InputAction("ItemAction", "<Keyboard>/q"),
        };

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>The input action bound to <paramref name="name"/> (null for None).</summary>
        public InputAction GetInputAction(InputActionName name) => _actions.TryGetValue(name, out InputAction action) ? action : null;

        public bool PrimaryInteractHeld => _actions[InputActionName.Interact].IsPressed();
        public bool PrimaryInteractJustPressed => Input.GetKeyDown(KeyCode.E);
        public bool SecondaryInteractHeld => _actions[InputActionName.Interact2].IsPressed();
        internal bool ItemHeld => _actions[InputActionName.ItemAction].IsPressed();
        internal bool SprintHeld => Input.GetKey(KeyCode.LeftShift);

        /// <summary>The movement stick: WASD.</summary>
        public Vector2 MoveInput => new Vector2((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f),
            (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));

        /// <summary>No gamepad here: the keyboard and mouse are in use.</summary>
        public bool IsGamepad() => false;
    }
}
