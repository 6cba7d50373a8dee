// Stand-in for the game's GameUI: the in-game screen (interaction and action prompts, role, score, recaps, menus).
// It draws nothing: each call keeps what it shows, so the state can be read back.
using System.Collections.Generic;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public partial class GameUI : MonoBehaviour
{
    public static readonly Color VillagerColor = new Color(0.4f, 0.8f, 0.4f);
    public static readonly Color WolfColor = new Color(0.85f, 0.2f, 0.2f);
    public static readonly Color HunterColor = new Color(0.95f, 0.65f, 0.2f);
    public static readonly Color AlchemistColor = new Color(0.6f, 0.4f, 0.9f);

    /// <summary>The interaction prompt shown (a translation key), null when hidden.</summary>
    public string Interaction { get; private set; }
    public Color InteractionColor { get; private set; }
    public Managers.InputActionName InteractionAction { get; private set; }
    public object[] InteractionArgs { get; private set; } = new object[0];
    /// <summary>The action prompt shown (a translation key), null when hidden.</summary>
    public string Action { get; private set; }
    public Managers.InputActionName ActionInput { get; private set; }
    public object[] ActionArgs { get; private set; } = new object[0];
    public string Username { get; private set; }
    public bool UsernameShown { get; private set; }
    public float CrossHairOpacity { get; private set; } = 1f;
    public PlayerController.PlayerRole Role { get; private set; }
    public bool RoleShown { get; private set; }
    public string WolvesRecap { get; private set; }
    public bool WolvesRecapShown { get; private set; }
    public string Ally { get; private set; }
    public bool PlayerVotesCountsShown { get; private set; }
    public bool CursorShown { get; private set; }
    public bool PregameMenuShown { get; private set; } = true;
    public bool GameMenuShown { get; private set; }
    public int ScoreShown { get; private set; }
    public List<string> AlchemistEffects { get; private set; } = new List<string>();
    public bool AlchemistEffectsShown { get; private set; }
    public string SpectatedUsername { get; private set; }
    public string TransitionText { get; private set; }
    public Color TransitionColor { get; private set; }
    public bool Fading { get; private set; }
    public ActionShortcut actionShortcut;
    public TextMeshProUGUI roleText;
    public TextMeshProUGUI spectatedUsername;
    /// <summary>The player list: one display per player.</summary>
    public Dictionary<PlayerRef, PlayerDisplay> _playerDisplays = new Dictionary<PlayerRef, PlayerDisplay>();
    /// <summary>Messages shown to the player, oldest first.</summary>
    public List<string> Messages { get; } = new List<string>();

    public void UpdateInteraction(string key, Color color, Managers.InputActionName action = default, params object[] args)
    {
        Interaction = key;
        InteractionColor = color;
        InteractionAction = action;
        InteractionArgs = args ?? new object[0];
    }

    public void HideInteraction() { Interaction = null; }

    public void UpdateAction(string key, Managers.InputActionName action = default, params object[] args)
    {
        Action = key;
        ActionInput = action;
        ActionArgs = args ?? new object[0];
        if (actionShortcut != null) actionShortcut._previousKey = key;
    }

    public void HideAction() { Action = null; }

    public void UpdateUsername(string username) { Username = username; }
    public void ShowUsername(bool show) { UsernameShown = show; }
    public void ChangeCrossHairOpacity(float opacity) { CrossHairOpacity = opacity; }
    public void UpdateRole(PlayerController.PlayerRole role)
    {
        Role = role;
        if (roleText != null) roleText.text = LocalizationSettings.StringDatabase.GetLocalizedString("UI Text", RoleKey(role));
    }
    /// <summary>The role's key in the game's "UI Text" table (ROLE_WOLF).</summary>
    public static string RoleKey(PlayerController.PlayerRole role) => "ROLE_" + role.ToString().ToUpperInvariant();
    public void ShowRole(bool show) { RoleShown = show; }
    public void UpdateWolvesRecap(string wolves) { WolvesRecap = wolves; }
    public void ShowWolvesRecap(bool show) { WolvesRecapShown = show; }
    public void UpdateAlly(string ally) { Ally = ally; }
    public void ShowPlayerVotesCounts(bool show) { PlayerVotesCountsShown = show; }
    public void UpdateCursor(bool show) { CursorShown = show; }
    public void ShowPregameMenu(bool show) { PregameMenuShown = show; }
    public void ShowGameMenu(bool show) { GameMenuShown = show; }
    public void UpdateScore() { ScoreShown = GameManager.Instance != null ? GameManager.Instance.Score : 0; }
    public void UpdateAlchemistEffects(List<string> translateKeys) { AlchemistEffects = new List<string>(translateKeys ?? new List<string>()); }
    public void ShowAlchemistEffects(bool show) { AlchemistEffectsShown = show; }
    public void UpdateTransitionText(string key, Color color) { TransitionText = key; TransitionColor = color; }
    public void StartFade(bool fadeIn) { Fading = fadeIn; }
    public void DisplayMessage(string message) { Messages.Add(message); }
    public bool ButtonsEnabled { get; private set; } = true;
    public void EnableButtons(bool enable) { ButtonsEnabled = enable; }

    /// <summary>Dead players watch another one: its name and role are shown.</summary>
    public void UpdateSpectatedUsername(string username, PlayerController.PlayerRole playerRole)
        => On.GameUI.Run_UpdateSpectatedUsername(this, username, playerRole, (self, u, r) => self.UpdateSpectatedUsernameCore(u));

    private void UpdateSpectatedUsernameCore(string username)
    {
        SpectatedUsername = username;
        if (spectatedUsername != null) spectatedUsername.text = username;
    }

    /// <summary>The main menu's "create a game": a room code is drawn and the session started as host.</summary>
    public void CreateGame() => On.GameUI.Run_CreateGame(this, self => self.CreateGameCore());

    private void CreateGameCore()
    {
        string code = RoomCode.Create(5);
        Spawner spawner = FindObjectOfType<Spawner>();
        if (spawner != null) spawner.StartGame(code);
    }
}

/// <summary>The action prompt's key hint; it remembers the last prompt shown.</summary>
public partial class ActionShortcut : MonoBehaviour
{
    public string _previousKey;
}

/// <summary>One row of the player list.</summary>
public partial class PlayerDisplay : MonoBehaviour
{
    public Image borderColor;
}
