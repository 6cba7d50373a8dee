// Stand-in for the game's PlayerController: one networked player (the local one first). It keeps the player's
// state (name, role, life, wolf form, hunger, vote, held item, aim) and runs what the game's RPCs do to it: kill,
// damage, vote, transform. Models and animations are plain objects that keep what is set on them.
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

public partial class PlayerController : NetworkBehaviour
{
    public enum PlayerRole { Villager, Wolf, Hunter, Alchemist }

    /// <summary>Vote value: no vote yet.</summary>
    private const int NoVote = -1;
    /// <summary>Vote value: the player skipped the vote.</summary>
    private const int SkipVote = -2;

    internal static readonly List<PlayerController> All = new List<PlayerController>();

    /// <summary>The player of this machine.</summary>
    public static PlayerController Local { get; private set; }

    public PlayerData PlayerData;
    public PlayerRole Role { get; set; }
    public bool IsDead { get; private set; }
    /// <summary>In wolf form (only a wolf can take it).</summary>
    public bool IsWolf { get; private set; }
    public float Hunger { get; set; }
    public bool CanMove { get; set; }
    /// <summary>The player id voted for, -1 before voting, -2 for a skipped vote.</summary>
    public int IdVoted { get; set; } = NoVote;
    public bool IsAiming { get; set; }
    public bool IsZooming { get; set; }
    public bool IsClimbing { get; set; }
    public bool IsVoting => GameManager.LocalGameState == GameState.EGameState.Meeting && !IsDead;
    public bool IsTalking { get; set; }
    public bool IsGunLoaded { get; set; }
    public bool IsMoving { get; private set; }
    public bool CanMoveAnimation { get; set; } = true;
    /// <summary>0 normal pace, 1 slow, 2 running.</summary>
    public int MovementAction { get; set; }
    public float Scale { get; set; } = 1f;
    /// <summary>Caught in a trap (set by the trap while it holds the player).</summary>
    public bool IsTrapped { get; set; }
    /// <summary>The player's machine left the session.</summary>
    public bool IsDisconnected { get; private set; }
    /// <summary>The game moved the player to the dead players' voice channel.</summary>
    public bool IsDeadChannel { get; private set; }
    /// <summary>The hat worn: the index of the hats' child, -1 for none.</summary>
    public int HatIndex { get; private set; } = -1;

    /// <summary>The item in the player's hands, if any.</summary>
    public Item Item { get; set; }

    public GameObject _targetObject;
    public GameObject _gunTargetObject;

    public PlayerEffectManager PlayerEffectManager;
    public LocalCameraHandler LocalCameraHandler;
    public CharacterMovementHandler CharacterMovementHandler;
    public Transform cameraAnchorPoint;
    public SkinnedMeshRenderer villagerMeshRenderer;
    public SkinnedMeshRenderer wolfMeshRenderer;
    public Animator villagerAnimator;
    public Animator wolfAnimator;
    public AudioListener AudioListener;
    /// <summary>The hats, one child each; the worn one is active.</summary>
    public GameObject hats;

    /// <summary>The player's slot in the session.</summary>
    public int Index => Object != null ? Object.InputAuthority.PlayerId : -1;
    /// <summary>The player this controller belongs to.</summary>
    public PlayerRef Ref => Object != null ? Object.InputAuthority : PlayerRef.None;

    public override void Spawned()
    {
        if (!All.Contains(this)) All.Add(this);
        if (Runner != null && Object.InputAuthority == Runner.LocalPlayer) Local = this;
        if (PlayerEffectManager == null) PlayerEffectManager = GetComponent<PlayerEffectManager>() ?? gameObject.AddComponent<PlayerEffectManager>();
        if (CharacterMovementHandler == null) CharacterMovementHandler = GetComponent<CharacterMovementHandler>() ?? gameObject.AddComponent<CharacterMovementHandler>();
        if (LocalCameraHandler == null) LocalCameraHandler = GetComponentInChildren<LocalCameraHandler>();
        CharacterMovementHandler._playerController = this;
        Hunger = GameManager.Instance != null ? GameManager.Instance.MaxHunger : 100f;
        CanMove = true;
        Runner.PlayerLeft += OnPlayerLeft;
    }

    private void OnPlayerLeft(NetworkRunner runner, PlayerRef player)
    {
        if (player == Ref) IsDisconnected = true;
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        runner.PlayerLeft -= OnPlayerLeft;
        All.Remove(this);
        if (Local == this) Local = null;
    }

    /// <summary>Back in the pre-game: alive, a villager again, human, fed, no vote, nothing in hand.</summary>
    internal void ResetForPregame()
    {
        IsDead = false;
        IsDeadChannel = false;
        IsWolf = false;
        IsTrapped = false;
        Role = PlayerRole.Villager;
        IdVoted = NoVote;
        IsAiming = false;
        Item = null;
        Hunger = GameManager.Instance != null ? GameManager.Instance.MaxHunger : Hunger;
        CanMove = true;
        // Alive again: the local camera shows the player's own eyes (no more spectating).
        if (LocalCameraHandler != null) LocalCameraHandler.PovPlayer = this;
    }

    private void Update() => On.PlayerController.Run_Update(this, self => self.UpdateCore());

    /// <summary>The form last shown (null: none yet, or dead).</summary>
    private bool? _modelShown;

    /// <summary>The model follows a change of form or of life, as the game's change callbacks do (not every frame).</summary>
    private void UpdateCore()
    {
        bool? form = IsDead ? (bool?)null : IsWolf;
        if (form == _modelShown) return;
        _modelShown = form;
        if (form.HasValue) UpdateModel(form.Value);
    }

    /// <summary>Shows the wolf's model or the villager's.</summary>
    public void UpdateModel(bool wolf)
    {
        if (villagerMeshRenderer != null) villagerMeshRenderer.enabled = !wolf;
        if (wolfMeshRenderer != null) wolfMeshRenderer.enabled = wolf;
    }

    public override void FixedUpdateNetwork() => On.PlayerController.Run_FixedUpdateNetwork(this, self => self.FixedUpdateNetworkCore());

    private void FixedUpdateNetworkCore()
    {
        // Hunger drains during the hunt; an empty belly kills.
        if (Object == null || !Object.HasStateAuthority || IsDead || GameManager.LocalGameState != GameState.EGameState.Play) return;
        GameManager game = GameManager.Instance;
        float max = game != null ? game.MaxHunger : 100f;
        Hunger = Mathf.Max(0f, Hunger - Runner.DeltaTime * max / 300f);
        if (Hunger <= 0f) Rpc_Kill(PlayerRef.None);
    }

    /// <summary>May the player move now (alive, allowed, not voting).</summary>
    public bool IsCanMove() => On.PlayerController.Run_IsCanMove(this, self => self.IsCanMoveCore());

    private bool IsCanMoveCore() => CanMove && !IsDead && GameManager.LocalGameState != GameState.EGameState.Meeting;

    public bool IsStarving()
    {
        GameManager game = GameManager.Instance;
        return Hunger <= (game != null ? game.MaxHunger : 100f) / 4f;
    }

    /// <summary>Gives <paramref name="amount"/> back to the player's hunger, up to the maximum.</summary>
    public void Feed(float amount)
    {
        GameManager game = GameManager.Instance;
        Hunger = Mathf.Min(game != null ? game.MaxHunger : 100f, Hunger + amount);
    }

    /// <summary>Takes <paramref name="amount"/> from the player's hunger.</summary>
    public void Starve(float amount)
    {
        Hunger = Mathf.Max(0f, Hunger - amount);
        if (Hunger <= 0f && Object != null && Object.HasStateAuthority) Rpc_Kill(PlayerRef.None);
    }

    // ---- Input ----

    /// <summary>The interact button: primary (kill, open, take) or secondary (vote).</summary>
    public void InteractInput(bool isPrimary) => Interact(isPrimary);

    public void Interact(bool isPrimary) => On.PlayerController.Run_Interact(this, isPrimary, (self, primary) => self.InteractCore(primary));

    private void InteractCore(bool isPrimary)
    {
        if (IsDead) return;
        // The hunter aiming with a loaded gun fires at what the gun aims at.
        if (isPrimary && Role == PlayerRole.Hunter && IsAiming && IsGunLoaded)
        {
            PlayerController shot = _gunTargetObject != null ? _gunTargetObject.GetComponentInParent<PlayerController>() : null;
            Rpc_ShowShot();
            if (shot != null && shot != this && !shot.IsDead) shot.Rpc_Damage(Ref);
            return;
        }
        if (_targetObject == null) return;
        PlayerController target = _targetObject.GetComponentInParent<PlayerController>();
        if (target != null)
        {
            if (isPrimary && IsWolf && IsCanMove() && !target.IsDead && target.Role != PlayerRole.Wolf) target.Rpc_Kill(Ref);
            else if (!isPrimary && IdVoted == NoVote && GameManager.Instance != null && GameManager.Instance.CanVote && !target.IsDead) Rpc_VoteForPlayer(target.Ref);
            return;
        }
        if (!isPrimary) return;
        if (_targetObject.TryGetComponent(out Loot loot)) loot.Rpc_Collect(Ref);
        else if (_targetObject.TryGetComponent(out Door door)) door.Rpc_Interact(Ref);
        else if (_targetObject.TryGetComponent(out Ladder ladder)) ladder.Rpc_RequestClimb(Ref);
        else if (_targetObject.GetComponentInParent<Item>() is Item item && Item == null) item.Rpc_ClaimItem(Ref);
    }

    /// <summary>The action buttons: a wolf takes or leaves its wolf form; a hunter aims.</summary>
    public void ActionInput(bool first)
    {
        if (IsDead) return;
        if (Role == PlayerRole.Wolf && first) Rpc_TransformWolf();
        else if (Role == PlayerRole.Hunter) IsAiming = !IsAiming;
    }

    /// <summary>Uses the held item.</summary>
    public void UseItem() => On.PlayerController.Run_UseItem(this, self => self.UseItemCore());

    private void UseItemCore()
    {
        if (IsDead || Item == null) return;
        Item.Use();
    }

    // ---- Aiming at things ----

    public void UpdateRayCast(GameObject targetObject, float distance) => On.PlayerController.Run_UpdateRayCast(this, targetObject, distance, (self, t, d) => self.UpdateRayCastCore(t, d));

    private void UpdateRayCastCore(GameObject targetObject, float distance)
    {
        if (targetObject == null) { ClearRayCast(); return; }
        PlayerController player = targetObject.GetComponentInParent<PlayerController>();
        bool offered = player != null && player != this && CheckPlayerRayCast(player, distance);
        if (!offered && GameManager.LocalGameState == GameState.EGameState.Play)
        {
            if (targetObject.TryGetComponent(out Loot loot)) offered = CheckLootRayCast(loot);
            else if (targetObject.TryGetComponent(out Door door)) offered = CheckDoorRayCast(door);
            else if (targetObject.TryGetComponent(out Ladder ladder)) offered = CheckLadderRayCast(ladder, distance);
            else if (targetObject.GetComponentInParent<Item>() is Item item) offered = CheckItemRayCast(item);
        }
        _targetObject = offered ? targetObject : null;
    }

    public void ClearRayCast() => On.PlayerController.Run_ClearRayCast(this, self => self.ClearRayCastCore());

    private void ClearRayCastCore()
    {
        _targetObject = null;
        if (HasInputAuthority && GameManager.Instance != null && GameManager.Instance.gameUI != null) GameManager.Instance.gameUI.HideInteraction();
    }

    /// <summary>A player is aimed at: the kill (wolf) or vote prompt is offered when in reach.</summary>
    public bool CheckPlayerRayCast(PlayerController targetPlayer, float distance)
        => On.PlayerController.Run_CheckPlayerRayCast(this, targetPlayer, distance, (self, t, d) => self.CheckPlayerRayCastCore(t, d));

    private bool CheckPlayerRayCastCore(PlayerController targetPlayer, float distance)
    {
        if (targetPlayer == null || distance > 1.5f) return false;
        GameUI ui = GameManager.Instance != null ? GameManager.Instance.gameUI : null;
        if (IsWolf && IsCanMove() && !targetPlayer.IsDead && targetPlayer.Role != PlayerRole.Wolf)
        {
            ui?.UpdateInteraction("UI_KILL", Color.white, Managers.InputActionName.Interact);
            return true;
        }
        if (IdVoted == NoVote && GameManager.Instance != null && GameManager.Instance.CanVote && !targetPlayer.IsDead)
        {
            ui?.UpdateInteraction("UI_VOTE_FOR", Color.white, Managers.InputActionName.Interact2, targetPlayer.PlayerData.Username.ToString());
            return true;
        }
        return false;
    }

    public bool CheckLootRayCast(Loot loot)
    {
        if (loot == null || !loot.Available || IsWolf) return false;
        GameManager.Instance?.gameUI?.UpdateInteraction("UI_LOOT", Color.white, Managers.InputActionName.Interact);
        return true;
    }

    public bool CheckDoorRayCast(Door door)
    {
        if (door == null) return false;
        GameManager.Instance?.gameUI?.UpdateInteraction("UI_DOOR", Color.white, Managers.InputActionName.Interact);
        return true;
    }

    public bool CheckLadderRayCast(Ladder ladder, float distance)
    {
        if (ladder == null || distance > 2.5f) return false;
        GameManager.Instance?.gameUI?.UpdateInteraction("UI_CLIMB", Color.white, Managers.InputActionName.Interact);
        return true;
    }

    public bool CheckItemRayCast(Item item)
    {
        if (item == null || Item != null || IsWolf) return false;
        GameManager.Instance?.gameUI?.UpdateInteraction("UI_TAKE", Color.white, Managers.InputActionName.Interact);
        return true;
    }

    public void UpdateGunTarget(GameObject target) { _gunTargetObject = target; }
    public void ClearGunTarget() { _gunTargetObject = null; }

    // ---- Movement and models ----

    public void UpdateAnchorRotation(Vector3 aimForwardVector)
    {
        if (cameraAnchorPoint != null && aimForwardVector != Vector3.zero) cameraAnchorPoint.forward = aimForwardVector;
    }

    public void UpdateIsMoving(bool moving) { IsMoving = moving; }

    public void UpdateAnimation(int parameter, float value)
    {
        if (villagerAnimator != null) villagerAnimator.SetFloat(parameter, value);
        if (wolfAnimator != null) wolfAnimator.SetFloat(parameter, value);
    }

    public void ShowThirdPersonModels(bool show)
    {
        if (villagerMeshRenderer != null) villagerMeshRenderer.gameObject.SetActive(show);
        if (wolfMeshRenderer != null) wolfMeshRenderer.gameObject.SetActive(show);
    }

    public void EnablePlayerInteraction(bool enable) { CanMoveAnimation = enable; }

    /// <summary>Shows the player as dead (its models lie down: here, hidden).</summary>
    internal void ShowDead()
    {
        if (villagerMeshRenderer != null) villagerMeshRenderer.enabled = false;
        if (wolfMeshRenderer != null) wolfMeshRenderer.enabled = false;
    }

    public void UpdateHatLocal(bool next)
    {
        // The choices are no hat (-1), then each of the hats' children.
        int count = (hats != null ? hats.transform.childCount : 0) + 1;
        Rpc_UpdateHat(((HatIndex + 1 + (next ? 1 : -1)) % count + count) % count - 1);
    }

    // ---- RPCs ----

    /// <summary>The player dies; killer is None for a death by the game (vote, hunger).</summary>
    [Rpc]
    public void Rpc_Kill(PlayerRef killer) => On.PlayerController.Run_Rpc_Kill(this, killer, (self, k) => self.Rpc_KillCore(k));

    private void Rpc_KillCore(PlayerRef killer)
    {
        if (IsDead) return;
        IsDead = true;
        IsDeadChannel = true;
        IsWolf = false;
        IsTrapped = false;
        IsAiming = false;
        CanMove = false;
        IdVoted = NoVote;
        if (Item != null) Item = null;
        ShowDead();
        GameManager.Instance?.CheckForEndGame();
    }

    /// <summary>A hunter's shot hits the player: a wolf in wolf form is knocked back to human form, anyone else dies.</summary>
    [Rpc]
    public void Rpc_Damage(PlayerRef attacker) => On.PlayerController.Run_Rpc_Damage(this, attacker, (self, a) => self.Rpc_DamageCore(a));

    private void Rpc_DamageCore(PlayerRef attacker)
    {
        if (IsDead) return;
        if (IsWolf) IsWolf = false;
        else Rpc_Kill(attacker);
    }

    [Rpc]
    public void Rpc_VoteForPlayer(PlayerRef voted) => On.PlayerController.Run_Rpc_VoteForPlayer(this, voted, (self, v) => self.Rpc_VoteForPlayerCore(v));

    private void Rpc_VoteForPlayerCore(PlayerRef voted)
    {
        if (IsDead || GameManager.Instance == null || !GameManager.Instance.CanVote) return;
        IdVoted = voted.PlayerId;
    }

    [Rpc]
    public void Rpc_SkipVote() => On.PlayerController.Run_Rpc_SkipVote(this, self => self.Rpc_SkipVoteCore());

    private void Rpc_SkipVoteCore()
    {
        if (IsDead || GameManager.Instance == null || !GameManager.Instance.CanVote) return;
        IdVoted = SkipVote;
    }

    /// <summary>A wolf takes its wolf form, or leaves it.</summary>
    [Rpc]
    public void Rpc_TransformWolf() => On.PlayerController.Run_Rpc_TransformWolf(this, self => self.Rpc_TransformWolfCore());

    private void Rpc_TransformWolfCore()
    {
        if (IsDead || Role != PlayerRole.Wolf) return;
        IsWolf = !IsWolf;
    }

    [Rpc]
    public void Rpc_KickAnimation() => On.PlayerController.Run_Rpc_KickAnimation(this, self => { });

    /// <summary>The hunter's shot is seen and heard by everyone; the gun is empty.</summary>
    [Rpc]
    public void Rpc_ShowShot() => On.PlayerController.Run_Rpc_ShowShot(this, self => self.Rpc_ShowShotCore());

    private void Rpc_ShowShotCore()
    {
        IsGunLoaded = false;
    }

    [Rpc]
    public void Rpc_UpdateHat(int hat) => On.PlayerController.Run_Rpc_UpdateHat(this, hat, (self, h) => self.UpdateHatCore(h));

    private void UpdateHatCore(int hat)
    {
        HatIndex = hat;
        if (hats == null) return;
        for (int i = 0; i < hats.transform.childCount; i++) hats.transform.GetChild(i).gameObject.SetActive(i == hat);
    }

    [Rpc]
    public void Rpc_UpdateTalking(bool talking) => On.PlayerController.Run_Rpc_UpdateTalking(this, talking, (self, t) => self.IsTalking = t);

    /// <summary>Resets the camera's look to the body's facing after a teleport.</summary>
    [Rpc]
    public void Rpc_UpdateRotation()
    {
        if (cameraAnchorPoint != null) cameraAnchorPoint.rotation = transform.rotation;
    }
}

/// <summary>The player's networked profile.</summary>
public partial struct PlayerData
{
    public NetworkString<_16> Username;
}
