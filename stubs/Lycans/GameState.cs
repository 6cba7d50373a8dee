// Stand-in for the game's GameState: the networked phase of the game (pre-game, hunt, meeting, end), run by a
// state machine whose per-state hooks (onEnter/onExit) do what each phase does on entry. Only the host sets it.
using System;
using System.Collections.Generic;
using Fusion;

public partial class GameState : NetworkBehaviour
{
    public enum EGameState
    {
        /// <summary>Before a round: players wait in the village, choose hats and colours.</summary>
        Pregame,
        /// <summary>The running hunt (day and night).</summary>
        Play,
        /// <summary>The meeting: players vote.</summary>
        Meeting,
        /// <summary>The game is over, a side has won.</summary>
        End,
    }

    private EGameState _pending;
    private TickTimer _delay;

    public StateMachine<EGameState> StateMachine { get; } = new StateMachine<EGameState>();

    /// <summary>The state the machine is in.</summary>
    public EGameState Current => StateMachine.Current;

    public override void Spawned() => On.GameState.Run_Spawned(this, self => self.SpawnedCore());

    private void SpawnedCore()
    {
        GameManager.State = this;
        StateMachine[EGameState.Pregame].onEnter = from => GameManager.Instance?.OnEnterPregame(from);
        StateMachine[EGameState.Pregame].onExit = to => GameManager.Instance?.OnExitPregame(to);
        StateMachine[EGameState.Play].onEnter = from => GameManager.Instance?.OnEnterPlay(from);
        StateMachine[EGameState.Meeting].onEnter = from => GameManager.Instance?.OnEnterMeeting(from);
        StateMachine[EGameState.Meeting].onExit = to => GameManager.Instance?.OnExitMeeting(to);
        StateMachine[EGameState.End].onEnter = from => GameManager.Instance?.OnEnterEnd(from);
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        if (GameManager.State == this) GameManager.State = null;
    }

    /// <summary>The host moves the game to <paramref name="state"/>: the old state's onExit, then the new one's onEnter.</summary>
    public void Server_SetState(EGameState state) => On.GameState.Run_Server_SetState(this, state, (self, s) => self.Server_SetStateCore(s));

    private void Server_SetStateCore(EGameState state)
    {
        if (Runner == null || !Runner.IsServer) return;
        _delay = TickTimer.None;
        StateMachine.SetState(state);
    }

    /// <summary>The host moves the game to <paramref name="state"/> after <paramref name="delay"/> seconds.</summary>
    public void Server_DelaySetState(EGameState state, float delay)
    {
        if (Runner == null || !Runner.IsServer) return;
        _pending = state;
        _delay = TickTimer.CreateFromSeconds(Runner, delay);
    }

    public override void FixedUpdateNetwork()
    {
        if (_delay.Expired(Runner))
        {
            _delay = TickTimer.None;
            Server_SetState(_pending);
        }
        StateMachine.Update();
    }
}

/// <summary>A state machine over an enum: each state has its hooks, the current state's onUpdate runs each tick.</summary>
public partial class StateMachine<T> where T : struct, Enum
{
    public partial class StateHooks
    {
        /// <summary>Runs on entering the state, with the state left.</summary>
        public Action<T> onEnter;
        /// <summary>Runs on leaving the state, with the state entered.</summary>
        public Action<T> onExit;
        /// <summary>Runs each tick while the state is current.</summary>
        public Action onUpdate;
    }

    private readonly Dictionary<T, StateHooks> _hooks = new Dictionary<T, StateHooks>();

    public T Current { get; private set; }

    public StateHooks this[T state]
    {
        get
        {
            if (!_hooks.TryGetValue(state, out StateHooks hooks)) _hooks[state] = hooks = new StateHooks();
            return hooks;
        }
    }

    public void SetState(T state)
    {
        T from = Current;
        this[from].onExit?.Invoke(state);
        Current = state;
        this[state].onEnter?.Invoke(from);
    }

    public void Update() => this[Current].onUpdate?.Invoke();
}
