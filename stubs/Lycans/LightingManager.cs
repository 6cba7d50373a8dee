// Stand-in for the game's LightingManager: the networked time of day (0–24 h) that drives day and night.
using Fusion;
using UnityEngine;

public class LightingManager : NetworkBehaviour
{
    /// <summary>Real seconds for a whole day at normal speed.</summary>
    public float DayLengthSeconds = 240f;

    public float TimeOfDay { get; set; } = 8f;
    public bool IsTransition { get; set; }
    public float _localTimeOfDay;

    public override void FixedUpdateNetwork() => On.LightingManager.Run_FixedUpdateNetwork(this, self => self.FixedUpdateNetworkCore());

    private void FixedUpdateNetworkCore()
    {
        if (!IsTransition) TimeOfDay = Mathf.Repeat(TimeOfDay + Runner.DeltaTime * 24f / DayLengthSeconds, 24f);
        _localTimeOfDay = TimeOfDay;
    }
}
