// Stand-in for the game's LightingManager: the networked time of day (0–24 h) that drives day and night. During
// the hunt the host's clock advances; at dawn a transition starts and the meeting follows. Each scene CustomLight is
// set on, at its own intensity as the night comes (see Daylight).
using Fusion;
using UnityEngine;
using UnityEngine.Rendering;

public partial class LightingManager : NetworkBehaviour
{
    private const float Nightfall = 18f;
    private const float Dawn = 6f;
    /// <summary>Seconds between dawn and the meeting.</summary>
    private const float TransitionSeconds = 3f;

    /// <summary>Real seconds for a whole day at normal speed.</summary>
    public float DayLengthSeconds = 240f;
    public Lantern[] _lanterns = new Lantern[0];
    public Light directionalLight;
    public Light nightLight;
    public Volume volume;

    public float TimeOfDay { get; set; } = 8f;
    /// <summary>A day/night change in progress (the clock waits).</summary>
    public bool IsTransition { get; set; }
    public bool IsNight { get; private set; }
    public float _localTimeOfDay;

    public override void Spawned()
    {
        GameManager.LightingManager = this;
        _localTimeOfDay = TimeOfDay;
        IsNight = Night(TimeOfDay);
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        if (GameManager.LightingManager == this) GameManager.LightingManager = null;
    }

    private static bool Night(float time) => time >= Nightfall || time < Dawn;

    public override void FixedUpdateNetwork() => On.LightingManager.Run_FixedUpdateNetwork(this, self => self.FixedUpdateNetworkCore());

    private void FixedUpdateNetworkCore()
    {
        if (Runner.IsServer)
        {
            GameState.EGameState state = GameManager.LocalGameState;
            if (IsTransition && state != GameState.EGameState.Play) IsTransition = false;
            if (state == GameState.EGameState.Play && !IsTransition)
            {
                TimeOfDay = Mathf.Repeat(TimeOfDay + Runner.DeltaTime * 24f / DayLengthSeconds, 24f);
                // The night ends (the clock ran or was set to dawn): the day's meeting follows.
                if (IsNight && !Night(TimeOfDay) && GameManager.State != null)
                {
                    IsTransition = true;
                    GameManager.State.Server_DelaySetState(GameState.EGameState.Meeting, TransitionSeconds);
                }
            }
            bool night = Night(TimeOfDay);
            if (night != IsNight) foreach (Lantern lantern in _lanterns) if (lantern != null) lantern.Switch(night);
            IsNight = night;
        }
        _localTimeOfDay = TimeOfDay;
    }

    public override void Render() => UpdateLighting();

    /// <summary>Sets each scene light for the time of day.</summary>
    public void UpdateLighting() => On.LightingManager.Run_UpdateLighting(this, self => self.UpdateLightingCore());

    private void UpdateLightingCore()
    {
        UpdateSky();
        foreach (CustomLight sceneLight in FindObjectsOfType<CustomLight>()) UpdateLight(sceneLight);
    }

    public void UpdateLight(CustomLight sceneLight) => On.LightingManager.Run_UpdateLight(this, sceneLight, (self, l) => self.UpdateLightCore(l));

    private void UpdateLightCore(CustomLight sceneLight)
    {
        if (sceneLight.lightComponent == null) return;
        sceneLight.lightComponent.enabled = true;
        sceneLight.lightComponent.intensity = sceneLight.maxIntensity * (1f - Daylight);
    }
}
