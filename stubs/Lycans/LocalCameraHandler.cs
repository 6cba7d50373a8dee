// Stand-in for the game's LocalCameraHandler: the local player's first-person camera. It follows the player it
// shows (PovPlayer: the local player, or the one spectated once dead) and turns with the look input.
using UnityEngine;

public partial class LocalCameraHandler : MonoBehaviour
{
    public Camera LocalCamera;
    /// <summary>The player whose eyes the camera shows.</summary>
    public PlayerController PovPlayer;
    public float _rotationSpeed = 90f;
    public Vector2 _viewInput;
    private float _pitch;
    private float _yaw;

    private void Awake()
    {
        if (LocalCamera == null) LocalCamera = GetComponentInChildren<Camera>() ?? gameObject.AddComponent<Camera>();
    }

    private void Start()
    {
        // The camera follows its anchor in LateUpdate: it leaves the body, so the body's turns do not turn it between frames.
        if (LocalCamera != null && LocalCamera.enabled) LocalCamera.transform.SetParent(null, true);
    }

    /// <summary>The look input of this frame (mouse or stick).</summary>
    public void SetViewInputVector(Vector2 viewInput) => On.LocalCameraHandler.Run_SetViewInputVector(this, viewInput, (self, v) => self._viewInput = v);

    private void LateUpdate() => On.LocalCameraHandler.Run_LateUpdate(this, self => self.LateUpdateCore());

    private void LateUpdateCore()
    {
        if (PovPlayer == null) PovPlayer = GetComponentInParent<PlayerController>();
        if (PovPlayer == null || LocalCamera == null) return;
        _yaw += _viewInput.x * _rotationSpeed * Time.deltaTime;
        _pitch = Mathf.Clamp(_pitch - _viewInput.y * _rotationSpeed * Time.deltaTime, -85f, 85f);
        Transform anchor = PovPlayer.cameraAnchorPoint != null ? PovPlayer.cameraAnchorPoint : PovPlayer.transform;
        LocalCamera.transform.position = anchor.position;
        LocalCamera.transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
    }
}
