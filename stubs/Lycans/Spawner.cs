// Stand-in for the game's Spawner: the session's network callbacks. Each frame it sends the local player's input
// (from Managers.InputManager and the camera) to the runner; on shutdown it leaves the game.
using Fusion;
using UnityEngine;

public partial class Spawner : MonoBehaviour, INetworkRunnerCallbacks
{
    public NetworkRunner Runner;

    /// <summary>Starts the hosted session under this room code.</summary>
    internal void StartGame(string code)
    {
        if (Runner == null) return;
        Runner.SessionInfo.Name = code;
    }

    private void Update()
    {
        PlayerController local = PlayerController.Local;
        Managers.InputManager input = Managers.InputManager.Instance;
        if (Runner == null || !Runner.IsRunning || local == null || input == null) return;
        var data = new NetworkInputData { movementInput = input.MoveInput };
        Camera camera = local.LocalCameraHandler != null ? local.LocalCameraHandler.LocalCamera : null;
        data.aimForwardVector = camera != null ? camera.transform.forward : local.transform.forward;
        NetworkButtons buttons = default;
        buttons.Set(Buttons.Interact, input.PrimaryInteractHeld);
        buttons.Set(Buttons.Grab, input.SecondaryInteractHeld);
        buttons.Set(Buttons.Action0, input.GetInputAction(Managers.InputActionName.AIM).IsPressed());
        buttons.Set(Buttons.UseItem, input.ItemHeld);
        buttons.Set(Buttons.Sprint, input.SprintHeld);
        data.buttons = buttons;
        Runner.SetInput(local.Ref, data);
    }

    public void OnShutdown(NetworkRunner runner, ShutdownReason reason) => On.Spawner.Run_OnShutdown(this, runner, reason, (self, r, why) => self.OnShutdownCore(r, why));

    private void OnShutdownCore(NetworkRunner runner, ShutdownReason reason)
    {
        if (runner == Runner) Runner = null;
    }
}
