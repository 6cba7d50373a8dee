// Stand-in for the game's PlayerInteract: each frame, the local player's camera ray finds what the player aims at
// (within reach) and hands it to the PlayerController; a second, longer ray finds the hunter's gun target.
using UnityEngine;

public partial class PlayerInteract : MonoBehaviour
{
    public Camera _camera;
    public PlayerController _playerController;
    public LayerMask layerMask = ~0;
    public LayerMask gunLayerMask = ~0;

    private void Awake()
    {
        if (_playerController == null) _playerController = GetComponentInParent<PlayerController>();
    }

    private void Update() => On.PlayerInteract.Run_Update(this, self => self.UpdateCore());

    private void UpdateCore()
    {
        if (_playerController == null || _camera == null || !_camera.enabled) return;
        Ray ray = new Ray(_camera.transform.position, _camera.transform.forward);
        float distance = GameManager.LocalGameState == GameState.EGameState.Play ? 10f : 2.5f;
        if (Physics.Raycast(ray, out RaycastHit hit, distance, layerMask)) _playerController.UpdateRayCast(hit.collider.gameObject, hit.distance);
        else _playerController.ClearRayCast();
        if (Physics.Raycast(ray, out RaycastHit gunHit, 500f, gunLayerMask)) _playerController.UpdateGunTarget(gunHit.collider.gameObject);
        else _playerController.ClearGunTarget();
    }
}
