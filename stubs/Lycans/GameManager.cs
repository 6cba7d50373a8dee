// Stand-in for the game's GameManager: the networked game session (one per running game). It keeps the game's
// settings, the team score, who is playing, the vote and the end of the game; the phases themselves are run by
// GameState's state machine, whose onEnter hooks call the On… methods here. It plays no game by itself.
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

public partial class GameManager : NetworkBehaviour
{
    /// <summary>How long (seconds) a full belly lasts during the hunt.</summary>
    private const float HungerSeconds = 300f;

    public static GameManager Instance { get; private set; }
    public static GameState State { get; internal set; }
    public static LightingManager LightingManager { get; internal set; }
    public static VoiceManager VoiceManager { get; internal set; }

    /// <summary>The phase as this machine sees it (pre-game while no game runs).</summary>
    public static GameState.EGameState LocalGameState => State != null ? State.Current : GameState.EGameState.Pregame;

    public GameUI gameUI;
    public PreviewCamera previewCamera;

    // Settings of the game, chosen in the pre-game.
    public int WolvesCount { get; set; } = 1;
    public int HuntersCount { get; set; } = 1;
    public int AlchemistsCount { get; set; } = 1;
    public bool BattleRoyale { get; set; }
    public bool ShowAlly { get; set; } = true;
    /// <summary>Extra speed of the wolves, in percent.</summary>
    public float WolfSpeed { get; set; } = 10f;
    public int MaxHunger { get; set; } = 100;
    public int MaxScore { get; set; } = 100;
    public int MapID { get; set; } = 1;
    /// <summary>Players are sent to their start points when the round starts.</summary>
    public bool TeleportPlayers { get; set; } = true;

    public bool IsStarted { get; private set; }
    public bool IsFinished { get; private set; }
    /// <summary>Which side won the game that finished.</summary>
    public bool WolfWin { get; private set; }
    public bool CanVote { get; private set; }

    private int _score;
    private float _antiAfkSeconds;
    private readonly Dictionary<PlayerController, float> _lastActive = new Dictionary<PlayerController, float>();

    /// <summary>The village's team score; each change runs OnScoreChanged.</summary>
    public int Score
    {
        get => _score;
        set
        {
            if (_score == value) return;
            int old = _score;
            _score = value;
            OnScoreChanged(new Changed<GameManager>(this, () => _score = old, () => _score = value));
        }
    }

    private void Awake() => On.GameManager.Run_Awake(this, self => self.AwakeCore());

    private void AwakeCore()
    {
        if (gameUI == null) gameUI = FindObjectOfType<GameUI>();
    }

    public override void Spawned() => On.GameManager.Run_Spawned(this, self => self.SpawnedCore());

    private void SpawnedCore()
    {
        Instance = this;
        if (gameUI == null) gameUI = FindObjectOfType<GameUI>();
        if (LightingManager == null) LightingManager = FindObjectOfType<LightingManager>();
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Every player of the session, in join order.</summary>
    internal static List<PlayerController> Players => PlayerController.All;

    /// <summary>From now on, a player who does not move for <paramref name="seconds"/> is sent out of the session.</summary>
    public void Server_StartAntiAFK(int seconds)
    {
        _antiAfkSeconds = seconds;
        _lastActive.Clear();
    }

    public override void FixedUpdateNetwork()
    {
        if (Runner == null || !Runner.IsServer) return;
        if (_antiAfkSeconds > 0f)
            foreach (PlayerController player in Players.ToList())
            {
                if (player == null || player.IsDead || player.IsDisconnected) continue;
                if (player.IsMoving || !_lastActive.ContainsKey(player)) _lastActive[player] = Runner.SimulationTime;
                else if (Runner.SimulationTime - _lastActive[player] >= _antiAfkSeconds && player.Ref != Runner.LocalPlayer) Runner.Disconnect(player.Ref);
            }
        // The meeting ends once every living player has voted (or skipped).
        if (LocalGameState == GameState.EGameState.Meeting && CanVote)
        {
            List<PlayerController> alive = Players.Where(p => p != null && !p.IsDead).ToList();
            if (alive.Count > 0 && alive.All(p => p.IdVoted != -1))
            {
                CanVote = false;
                EndVote();
            }
        }
    }

    // ---- Phases (run by GameState's onEnter / onExit) ----

    internal void OnEnterPregame(GameState.EGameState from)
    {
        IsStarted = false;
        IsFinished = false;
        CanVote = false;
        _score = 0;
        foreach (PlayerController player in Players)
        {
            if (player == null) continue;
            player.ResetForPregame();
        }
        if (gameUI != null)
        {
            gameUI.ShowGameMenu(false);
            gameUI.ShowPregameMenu(true);
        }
    }

    /// <summary>The game starts on leaving the pre-game for the hunt, whatever the hunt's entry then does.</summary>
    internal void OnExitPregame(GameState.EGameState to)
    {
        if (to != GameState.EGameState.Play) return;
        IsStarted = true;
        IsFinished = false;
        foreach (PlayerController player in Players)
        {
            if (player == null) continue;
            player.IdVoted = -1;
            // Only a hunter can fire; one who gets the role later finds a bullet.
            player.IsGunLoaded = true;
        }
    }

    internal void OnEnterPlay(GameState.EGameState from)
    {
        CanVote = false;
        if (from == GameState.EGameState.Pregame) StartRound();
        foreach (PlayerController player in Players)
            if (player != null) player.IdVoted = -1;
    }

    /// <summary>The round starts: roles are drawn, the world refilled, everyone teleported and set free.</summary>
    private void StartRound()
    {
        List<PlayerController> players = Players.Where(p => p != null).ToList();
        if (Runner != null && Runner.IsServer)
        {
            foreach (PlayerController player in players) player.Role = PlayerController.PlayerRole.Villager;
            Draw(players, WolvesCount, PlayerController.PlayerRole.Wolf);
            Draw(players, HuntersCount, PlayerController.PlayerRole.Hunter);
            Draw(players, AlchemistsCount, PlayerController.PlayerRole.Alchemist);
            if (BattleRoyale) foreach (PlayerController player in players) player.Role = PlayerController.PlayerRole.Hunter;
            UpdateLoot(true);
            ClearSpawnedItems();
            UpdatePotions();
            SpawnRandomItems();
            foreach (PlayerController player in players) player.Hunger = MaxHunger;
            if (TeleportPlayers) TeleportAllPlayers();
            foreach (PlayerController player in players) player.CanMove = true;
        }
        if (gameUI != null && PlayerController.Local != null)
        {
            gameUI.UpdateRole(PlayerController.Local.Role);
            gameUI.ShowPregameMenu(false);
            gameUI.ShowGameMenu(true);
            gameUI.ShowRole(true);
        }
    }

    private static void Draw(List<PlayerController> players, int count, PlayerController.PlayerRole role)
    {
        for (int i = 0; i < count; i++)
        {
            PlayerController player = players.Where(p => p.Role == PlayerController.PlayerRole.Villager)
                .OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
            if (player == null) return;
            player.Role = role;
        }
    }

    internal void OnEnterMeeting(GameState.EGameState from)
    {
        CanVote = true;
        foreach (PlayerController player in Players)
            if (player != null) player.IdVoted = -1;
    }

    internal void OnExitMeeting(GameState.EGameState to)
    {
        CanVote = false;
    }

    internal void OnEnterEnd(GameState.EGameState from)
    {
        CanVote = false;
        IsFinished = true;
    }

    // ---- The game's rules ----

    /// <summary>Sends every player to a start point, spread on a circle around the manager.</summary>
    public void TeleportAllPlayers() => On.GameManager.Run_TeleportAllPlayers(this, self => self.TeleportAllPlayersCore());

    private void TeleportAllPlayersCore()
    {
        List<PlayerController> players = Players.Where(p => p != null).ToList();
        for (int i = 0; i < players.Count; i++)
        {
            float angle = i * Mathf.PI * 2f / players.Count;
            Vector3 position = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 5f;
            Quaternion rotation = Quaternion.LookRotation(transform.position - position);
            players[i].CharacterMovementHandler.TeleportData = new NetworkTeleportData(position, rotation, true);
        }
    }

    /// <summary>The vote is over: the most voted player dies (a tie, a skip or no vote kills nobody), then the hunt goes on.</summary>
    public void EndVote() => On.GameManager.Run_EndVote(this, self => self.EndVoteCore());

    private void EndVoteCore()
    {
        CanVote = false;
        var tally = new Dictionary<int, int>();
        foreach (PlayerController p in Players)
        {
            if (p == null || p.IsDead || p.IdVoted == -1) continue;
            tally[p.IdVoted] = (tally.TryGetValue(p.IdVoted, out int n) ? n : 0) + 1;
        }
        int best = tally.Count == 0 ? 0 : tally.Values.Max();
        List<int> top = tally.Where(kv => kv.Value == best).Select(kv => kv.Key).ToList();
        if (top.Count == 1 && top[0] >= 0)
        {
            PlayerController eliminated = Players.FirstOrDefault(p => p != null && p.Ref.PlayerId == top[0]);
            if (eliminated != null)
            {
                eliminated.Rpc_Kill(PlayerRef.None);
                Rpc_DisplayDeadPlayers(Runner);
            }
        }
        if (!IsFinished && State != null) State.Server_DelaySetState(GameState.EGameState.Play, 1f);
    }

    /// <summary>Ends the game when a side has won: no wolf alive (village), or as many wolves as others alive (wolves).</summary>
    public void CheckForEndGame() => On.GameManager.Run_CheckForEndGame(this, self => self.CheckForEndGameCore());

    private void CheckForEndGameCore()
    {
        if (!IsStarted || IsFinished || Runner == null || !Runner.IsServer) return;
        List<PlayerController> alive = Players.Where(p => p != null && !p.IsDead).ToList();
        if (BattleRoyale)
        {
            if (alive.Count <= 1) Rpc_EndGameBattleRoyale(Runner);
            return;
        }
        int wolves = alive.Count(p => p.Role == PlayerController.PlayerRole.Wolf);
        if (wolves == 0) Rpc_EndGame(Runner, false);
        else if (wolves >= alive.Count - wolves) Rpc_EndGame(Runner, true);
    }

    /// <summary>Runs after each change of the team score: the score shown, and the village wins at MaxScore.</summary>
    public static void OnScoreChanged(Changed<GameManager> changed) => On.GameManager.Run_OnScoreChanged(changed, c => OnScoreChangedCore(c));

    private static void OnScoreChangedCore(Changed<GameManager> changed)
    {
        GameManager gm = changed.Behaviour;
        if (gm == null) return;
        if (gm.gameUI != null) gm.gameUI.UpdateScore();
        if (gm.HasStateAuthority && gm.IsStarted && !gm.IsFinished && !gm.BattleRoyale && gm.Score >= gm.MaxScore)
            Rpc_EndGame(gm.Runner, false);
    }

    [Rpc]
    public static void Rpc_EndGame(NetworkRunner runner, bool wolfWin)
    {
        On.GameManager.Run_Rpc_EndGame(runner, wolfWin, (r, w) => Rpc_EndGameCore(r, w));
        EnterEnd(runner);
    }

    /// <summary>Once the end is shown on every screen (the RPC and what hooks it), the host enters End.</summary>
    private static void EnterEnd(NetworkRunner runner)
    {
        if (Instance != null && Instance.IsFinished && State != null && State.Current != GameState.EGameState.End && runner != null && runner.IsServer)
            State.Server_SetState(GameState.EGameState.End);
    }

    private static void Rpc_EndGameCore(NetworkRunner runner, bool wolfWin)
    {
        GameManager gm = Instance;
        if (gm == null || gm.IsFinished) return;
        gm.WolfWin = wolfWin;
        gm.IsFinished = true;
    }

    [Rpc]
    public static void Rpc_EndGameBattleRoyale(NetworkRunner runner)
    {
        On.GameManager.Run_Rpc_EndGameBattleRoyale(runner, r => Rpc_EndGameBattleRoyaleCore(r));
        EnterEnd(runner);
    }

    private static void Rpc_EndGameBattleRoyaleCore(NetworkRunner runner)
    {
        GameManager gm = Instance;
        if (gm == null || gm.IsFinished) return;
        gm.WolfWin = false;
        gm.IsFinished = true;
    }

    /// <summary>The dead players are shown as such on every screen.</summary>
    [Rpc]
    public static void Rpc_DisplayDeadPlayers(NetworkRunner runner)
    {
        foreach (PlayerController player in Players)
            if (player != null && player.IsDead) player.ShowDead();
    }

    /// <summary>Plays a sound that follows a point, heard up to maxDistance, on every machine.</summary>
    [Rpc]
    public static void Rpc_BroadcastFollowSound(NetworkRunner runner, NetworkString<_16> clip, Vector3 position, float maxDistance, float volume)
    {
        AudioManager.PlayPosition(clip, position, AudioManager.MixerTarget.SFX, maxDistance, volume);
    }
}

/// <summary>The camera that shows the player's character in the pre-game.</summary>
public partial class PreviewCamera : MonoBehaviour
{
    public void DisableCamera() { gameObject.SetActive(false); }
}
