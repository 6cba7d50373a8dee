// Stand-in only (no such type in the game): sets up a running session of the stand-in game, the way
// joining a game does: the network runner, the game's managers and screen, then the players, the local one first.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fusion;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

public static partial class LycansGame
{
    public static NetworkRunner Runner { get; private set; }

    /// <summary>The session's players, in join order (the local one first).</summary>
    public static IReadOnlyList<PlayerController> Players => PlayerController.All;

    /// <summary>Starts a hosted session: the network runner, the game's managers, then one player per name.</summary>
    public static void Start(params string[] players)
    {
        if (LocalizationSettings.SelectedLocale == null) LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
        // The game's "UI Text" table holds its own names for its four roles (the mods add their keys to it).
        StringTable uiText = LocalizationSettings.StringDatabase.AddTable("UI Text");
        foreach (PlayerController.PlayerRole role in Enum.GetValues(typeof(PlayerController.PlayerRole)))
            uiText.AddEntry(GameUI.RoleKey(role), role.ToString());
        var runnerObject = new GameObject("NetworkRunner");
        Runner = runnerObject.AddComponent<NetworkRunner>();
        runnerObject.AddComponent<Spawner>().Runner = Runner;
        Runner.StartHost();
        Runner.SessionInfo.Name = RoomCode.Create(5);

        new GameObject("InputManager", typeof(Managers.InputManager));
        new GameObject("GameUI", typeof(GameUI));
        VoiceManager voice = new GameObject("VoiceManager", typeof(VoiceManager)).GetComponent<VoiceManager>();
        voice.VoiceConn.Client.InRoom = true;
        Runner.Attach(new GameObject("LightingManager", typeof(LightingManager)));
        // The scene's world (managers, prefabs, map) is there before the game's session spawns.
        var gameObject = new GameObject("GameManager", typeof(GameState), typeof(GameManager));
        gameObject.GetComponent<GameManager>().previewCamera = new GameObject("PreviewCamera", typeof(Camera), typeof(PreviewCamera)).GetComponent<PreviewCamera>();
        StartWorld();
        Runner.Attach(gameObject);

        for (int i = 0; i < (players ?? new string[0]).Length; i++)
            AddPlayer(players[i], i == 0 ? Runner.LocalPlayer : Runner.AddPlayer());
    }

    /// <summary>A player joins: its body (models, movement, voice), and for the local one the camera and aim.</summary>
    public static PlayerController AddPlayer(string name, PlayerRef player)
    {
        bool local = player == Runner.LocalPlayer;
        var body = new GameObject("Player " + name);
        body.AddComponent<NetworkCharacterControllerPrototypeCustom>();
        // The body's collider (the game's character controller is a capsule on the player's root).
        CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.35f;
        body.AddComponent<CharacterMovementHandler>();
        body.AddComponent<PlayerEffectManager>();
        PlayerController controller = body.AddComponent<PlayerController>();
        controller.PlayerData.Username = name;
        var anchor = new GameObject("CameraAnchor");
        anchor.transform.SetParent(body.transform, false);
        anchor.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        controller.cameraAnchorPoint = anchor.transform;
        // Each body hears through its own listener, on for the one whose eyes the camera shows.
        controller.AudioListener = anchor.AddComponent<AudioListener>();
        controller.AudioListener.enabled = local;
        controller.villagerMeshRenderer = new GameObject("Villager").AddComponent<SkinnedMeshRenderer>();
        controller.villagerMeshRenderer.transform.SetParent(body.transform, false);
        controller.wolfMeshRenderer = new GameObject("Wolf").AddComponent<SkinnedMeshRenderer>();
        controller.wolfMeshRenderer.transform.SetParent(body.transform, false);
        // Each model has its Animator, playing the game's controller (LycansGame.Models.cs).
        controller.villagerAnimator = controller.villagerMeshRenderer.gameObject.AddComponent<Animator>();
        controller.wolfAnimator = controller.wolfMeshRenderer.gameObject.AddComponent<Animator>();
        controller.hats = new GameObject("Hats");
        controller.hats.transform.SetParent(body.transform, false);
        var speaker = new GameObject("VoiceSpeaker");
        speaker.transform.SetParent(body.transform, false);
        speaker.AddComponent<AudioSource>(); // the voice plays through it
        speaker.AddComponent<VoiceSpeaker>();
        if (local)
        {
            var camera = new GameObject("LocalCamera");
            camera.transform.SetParent(body.transform, false);
            controller.LocalCameraHandler = camera.AddComponent<LocalCameraHandler>();
            controller.LocalCameraHandler.PovPlayer = controller;
            PlayerInteract interact = camera.AddComponent<PlayerInteract>();
            interact._camera = controller.LocalCameraHandler.LocalCamera;
            interact._playerController = controller;
        }
        Dress(controller, player);
        Runner.Attach(body, player);
        return controller;
    }

    /// <summary>A player by name (case ignored) or by number (1 = the local player).</summary>
    public static PlayerController Player(string nameOrNumber)
    {
        if (int.TryParse(nameOrNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            return number >= 1 && number <= Players.Count ? Players[number - 1] : null;
        return Players.FirstOrDefault(p => string.Equals(p.PlayerData.Username.ToString(), nameOrNumber, StringComparison.OrdinalIgnoreCase));
    }
}
