// Stand-in for the game's CharacterMovementHandler: reads the player's input each tick and moves the body through
// its NetworkCharacterControllerPrototypeCustom; a pending teleport is applied first. No physics: moves are plain.
using Fusion;
using UnityEngine;

public partial class CharacterMovementHandler : NetworkBehaviour
{
    /// <summary>Animator parameters of the body's blend tree.</summary>
    public static readonly int VelocityX = Animator.StringToHash("VelocityX");
    public static readonly int VelocityY = Animator.StringToHash("VelocityY");

    public PlayerController _playerController;
    public NetworkCharacterControllerPrototypeCustom _networkCharacterControllerPrototypeCustom;
    public bool _sprinting;
    public float _xVelocity;
    public float _yVelocity;

    /// <summary>The buttons of the last tick's input, to tell presses from holds.</summary>
    public NetworkButtons ButtonsPrevious { get; set; }
    /// <summary>A teleport the next tick applies (None when there is none).</summary>
    public NetworkTeleportData TeleportData { get; set; } = NetworkTeleportData.None;

    private void Awake()
    {
        if (_playerController == null) _playerController = GetComponent<PlayerController>();
        if (_networkCharacterControllerPrototypeCustom == null)
            _networkCharacterControllerPrototypeCustom = GetComponent<NetworkCharacterControllerPrototypeCustom>() ?? gameObject.AddComponent<NetworkCharacterControllerPrototypeCustom>();
    }

    /// <summary>
    /// Hooks on On.CharacterMovementHandler.FixedUpdateNetwork run here only because this override
    /// sends its body through Run_FixedUpdateNetwork. With MonoMod HookGen, subscribing to the
    /// event detours the game method itself, so the hooks run on every call without such a wrapper.
    /// </summary>
    public override void FixedUpdateNetwork() => On.CharacterMovementHandler.Run_FixedUpdateNetwork(this, self => self.FixedUpdateNetworkCore());

    private void FixedUpdateNetworkCore()
    {
        if (!GetInput(out NetworkInputData data)) return;
        NetworkButtons pressed = data.buttons.GetPressed(ButtonsPrevious);
        bool sprint = data.buttons.WasPressed(ButtonsPrevious, Buttons.Sprint);
        _sprinting = data.sprinting;
        if (pressed.IsSet(Buttons.Interact) || pressed.IsSet(Buttons.Grab)) _playerController.InteractInput(pressed.IsSet(Buttons.Interact));
        if (pressed.IsSet(Buttons.Action0) || pressed.IsSet(Buttons.Action1)) _playerController.ActionInput(pressed.IsSet(Buttons.Action0));
        if (pressed.IsSet(Buttons.UseItem)) _playerController.UseItem();
        ButtonsPrevious = data.buttons;

        if (_playerController.IsDead) { _networkCharacterControllerPrototypeCustom.Move(Vector3.zero, 1f); return; }
        if (!TeleportData.IsNone)
        {
            _playerController.transform.position = TeleportData.Position;
            _playerController.transform.rotation = TeleportData.Rotation;
            if (HasStateAuthority && TeleportData.ResetLook) _playerController.Rpc_UpdateRotation();
            TeleportData = NetworkTeleportData.None;
            _playerController.UpdateAnchorRotation(data.aimForwardVector);
            return;
        }

        float x = data.movementInput.x, y = data.movementInput.y;
        if (!_playerController.IsCanMove()) { x = 0f; y = 0f; }
        else UpdateMovementAction(sprint);
        if (!_playerController.IsVoting && data.aimForwardVector != Vector3.zero)
            transform.forward = new Vector3(data.aimForwardVector.x, 0f, data.aimForwardVector.z).normalized;
        float speed = _playerController.MovementAction == 2 ? 3.5f : _playerController.MovementAction == 1 ? 1f : 2f;
        if (_playerController.IsWolf && GameManager.Instance != null) speed *= 1f + GameManager.Instance.WolfSpeed / 100f;
        if (_playerController.PlayerEffectManager != null && _playerController.PlayerEffectManager.BonusSpeed) speed *= 1.75f;
        _playerController.UpdateIsMoving(x != 0f || y != 0f);
        Vector3 direction = (transform.forward * y + transform.right * x).normalized;
        _xVelocity = Mathf.Lerp(_xVelocity, x * _networkCharacterControllerPrototypeCustom.maxSpeed * speed, Runner.DeltaTime * 8.9f);
        _yVelocity = Mathf.Lerp(_yVelocity, y * _networkCharacterControllerPrototypeCustom.maxSpeed * speed, Runner.DeltaTime * 8.9f);
        if (_playerController.IsClimbing) _networkCharacterControllerPrototypeCustom.Climb(Vector3.up * y, speed * 0.25f);
        else _networkCharacterControllerPrototypeCustom.Move(direction, speed);
        _playerController.UpdateAnimation(VelocityX, _xVelocity);
        _playerController.UpdateAnimation(VelocityY, _yVelocity);
        _playerController.UpdateAnchorRotation(data.aimForwardVector);
    }

    /// <summary>Sprint pressed: running, or back to the normal pace (0 normal, 1 slow, 2 running).</summary>
    public void UpdateMovementAction(bool sprint)
    {
        if (sprint) _playerController.MovementAction = _playerController.MovementAction == 2 ? 0 : 2;
    }
}

/// <summary>The body mover: moves the player by direction × maxSpeed × multiplier each tick.</summary>
public partial class NetworkCharacterControllerPrototypeCustom : NetworkTransform
{
    public float maxSpeed = 2f;

    public void Move(Vector3 direction, float speedMultiplier)
    {
        if (direction == Vector3.zero || Runner == null) return;
        // Adds the step straight to the transform position, with no collision, acceleration,
        // braking or gravity. Fusion's NetworkCharacterControllerPrototype instead moves through a
        // Unity CharacterController and applies all of those.
        transform.position += direction * maxSpeed * speedMultiplier * Runner.DeltaTime;
    }

    public void Climb(Vector3 direction, float speedMultiplier)
    {
        if (direction == Vector3.zero || Runner == null) return;
        transform.position += direction * maxSpeed * speedMultiplier * Runner.DeltaTime;
    }
}

/// <summary>A teleport the movement handler applies on its next tick.</summary>
public partial struct NetworkTeleportData : INetworkStruct
{
    public Vector3 Position;
    public Quaternion Rotation;
    public NetworkBool ResetLook;
    private NetworkBool _set;

    public NetworkTeleportData(Vector3 position, Quaternion rotation, bool resetLook)
    {
        Position = position;
        Rotation = rotation;
        ResetLook = resetLook;
        _set = true;
    }

    public static NetworkTeleportData None => default;
    public bool IsNone => !_set;
}

/// <summary>What a player's machine sends each tick.</summary>
public partial struct NetworkInputData : INetworkInput
{
    public Vector2 movementInput;
    public Vector3 aimForwardVector;
    public NetworkButtons buttons;
    public NetworkBool sprinting;
}

/// <summary>The input buttons (bit numbers in NetworkInputData.buttons).</summary>
public enum Buttons
{
    Interact,
    Grab,
    Action0,
    Action1,
    UseItem,
    Sprint,
}
