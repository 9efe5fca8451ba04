namespace Lornera.Engine.Core;

/// <summary>
/// A deterministic finite state machine with an optional global <b>any-transition</b> for
/// priorities / interrupts.
///
/// Two layers, each <b>priority-ordered</b> as registered (first match wins):
/// 1. <b>any-transitions</b> — evaluated <i>first</i>, regardless of current state. This is how an
///    NPC gets a high-priority <i>interrupt</i>: an enraged leader → AnyTransition(Fleeing, …) fires
///    no matter which state the AI was in (combat/patrol).
/// 2. <b>current-state transitions</b> — evaluated in registration order for the current state.
/// then the current state's onUpdate runs. <see cref="ChangeState"/> fires the old
/// onExit and the new onEnter. Pure logic → simulation-safe.
/// </summary>
public sealed class StateMachine<TKey, TContext>
{
    /// <summary>
    /// This comparer compares generic keys without going through object.Equals.
    /// </summary>
    private static readonly System.Collections.Generic.IEqualityComparer<TKey> KeyCmp =
        System.Collections.Generic.EqualityComparer<TKey>.Default;
    private readonly System.Collections.Generic.Dictionary<TKey, State> _states = new();
    private readonly System.Collections.Generic.List<(TKey to, System.Func<TContext, bool> guard)> _any = new();
    private State _current = default!;
    private TKey _currentKey = default!;

    public TKey Current => _currentKey;
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Adding a key again replaces its State, which drops any transitions already added from it.
    /// AddTransition throws for a state that isn't added yet, so add states first.
    /// </summary>
    public StateMachine<TKey, TContext> AddState(TKey key,
        System.Action<TContext>? onEnter = null, System.Action<TContext>? onUpdate = null, System.Action<TContext>? onExit = null)
    { _states[key] = new State { Enter = onEnter, Update = onUpdate, Exit = onExit }; return this; }

    /// <summary>Current-state transition, checked in registration order after any-transitions.</summary>
    public StateMachine<TKey, TContext> AddTransition(TKey from, TKey to, System.Func<TContext, bool> guard)
    { Get(from).Transitions.Add((to, guard)); return this; }

    /// <summary>
    /// Global any-transition (the priority-interrupt primitive): evaluated first, from any state,
    /// in registration order (first match wins). Typical guard: panicked / enraged / dying.
    /// </summary>
    public StateMachine<TKey, TContext> AddAnyTransition(TKey to, System.Func<TContext, bool> guard)
    { _any.Add((to, guard)); return this; }

    /// <summary>
    /// Start runs no onExit for any earlier state. It throws KeyNotFoundException if the initial
    /// state was never added.
    /// </summary>
    public void Start(TKey initial, TContext ctx)
    { _currentKey = initial; _current = Get(initial); IsRunning = true; _current.Enter?.Invoke(ctx); }

    public void ChangeState(TKey to, TContext ctx)
    {
        // Before Start, ChangeState behaves as Start, so only the new onEnter runs.
        if (!IsRunning) { Start(to, ctx); return; }
        // The old onExit runs before the new onEnter, and both get the same ctx. Changing to the
        // current key still runs onExit and then onEnter.
        _current.Exit?.Invoke(ctx);
        _currentKey = to; _current = Get(to);
        _current.Enter?.Invoke(ctx);
    }

    public void Update(TContext ctx)
    {
        if (!IsRunning) return;

        // 1) any-transition gets first say — highest-priority events interrupt the current state.
        for (int i = 0; i < _any.Count; i++)
        {
            // Without this skip, an any-transition whose guard stays true would exit and re-enter
            // its own target on every tick.
            if (KeyCmp.Equals(_any[i].to, _currentKey)) continue;   // already in that state
            if (_any[i].guard(ctx)) { ChangeState(_any[i].to, ctx); return; }
        }

        // 2) current state's own transitions, in registration order.
        var ts = _current.Transitions;
        // A tick that changes state returns at once. Neither state's onUpdate runs that tick, and
        // the new state's onUpdate first runs on the next Update.
        for (int i = 0; i < ts.Count; i++)
            if (ts[i].guard(ctx)) { ChangeState(ts[i].to, ctx); return; }

        _current.Update?.Invoke(ctx);
    }

    /// <summary>
    /// Target states are checked only here, when a transition actually fires, not when it is added.
    /// </summary>
    private State Get(TKey key) =>
        _states.TryGetValue(key, out var s) ? s : throw new System.Collections.Generic.KeyNotFoundException($"State '{key}' is not registered.");
    private sealed class State
    {
        public System.Action<TContext>? Enter, Update, Exit;
        public readonly System.Collections.Generic.List<(TKey to, System.Func<TContext, bool> guard)> Transitions = new();
    }
}
