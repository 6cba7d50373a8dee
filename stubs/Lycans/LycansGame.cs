// Stand-in only (no such type in the game): sets up a running session of the stand-in game, the way
// joining a game does, with the local player first.
using Fusion;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public static class LycansGame
{
    public static NetworkRunner Runner { get; private set; }

    /// <summary>Starts a hosted session: the network runner, then the game's networked managers.</summary>
    public static void Start(params string[] players)
    {
        if (LocalizationSettings.SelectedLocale == null) LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
        LocalizationSettings.StringDatabase.AddTable("UI Text");
        var runnerObject = new GameObject("NetworkRunner");
        Runner = runnerObject.AddComponent<NetworkRunner>();
        Runner.StartHost();
        Runner.Attach(new GameObject("LightingManager", typeof(LightingManager)));
        Runner.Attach(new GameObject("GameManager", typeof(GameManager)));
    }
}
