namespace Lornera.Engine.Scene.Animation;

/// <summary>
/// Named animation states, each an <see cref="IPoseNode"/> (a clip or a whole blend tree), with
/// conditional transitions. <see cref="Update"/> advances time and fires the first transition whose
/// condition holds; <see cref="Evaluate"/> samples the active state and hides the switch with a
/// <see cref="PoseInertializer"/> instead of a ghosting cross-fade.
/// </summary>
public sealed class AnimationStateMachine
{
    readonly Dictionary<string, IPoseNode> _states = new();
    readonly List<(string From, string To, Func<bool> Condition, float Duration)> _transitions = new();
    readonly PoseInertializer _inertializer;
    readonly Pose _last;
    float _pendingDt;
    float _pendingBlend = -1f;
    bool _hasLast;

    public AnimationStateMachine(int jointCount)
    {
        _inertializer = new PoseInertializer(jointCount);
        _last = new Pose(jointCount);
    }

    public string? CurrentState { get; private set; }

    /// <summary>Add a state; the first one added becomes the current state.</summary>
    public AnimationStateMachine AddState(string name, IPoseNode node)
    {
        ArgumentNullException.ThrowIfNull(name);
        _states.Add(name, node ?? throw new ArgumentNullException(nameof(node)));
        CurrentState ??= name;
        return this;
    }

    /// <summary>Switch <paramref name="from"/> → <paramref name="to"/> (from "*" = any state) once <paramref name="condition"/> holds, blending over <paramref name="duration"/> seconds.</summary>
    public AnimationStateMachine AddTransition(string from, string to, Func<bool> condition, float duration = 0.2f)
    {
        if (from != "*" && !_states.ContainsKey(from)) throw new ArgumentException($"Unknown state '{from}'.", nameof(from));
        if (!_states.ContainsKey(to)) throw new ArgumentException($"Unknown state '{to}'.", nameof(to));
        _transitions.Add((from, to, condition ?? throw new ArgumentNullException(nameof(condition)), duration));
        return this;
    }

    /// <summary>Force a switch to <paramref name="state"/>.</summary>
    public void Play(string state, float blendSeconds = 0.2f)
    {
        if (!_states.ContainsKey(state)) throw new ArgumentException($"Unknown state '{state}'.", nameof(state));
        if (state == CurrentState) return;
        CurrentState = state;
        _pendingBlend = blendSeconds;
    }

    public void Update(float dt)
    {
        if (CurrentState is null) return;
        foreach (var (from, to, condition, duration) in _transitions)
        {
            if ((from == "*" || from == CurrentState) && to != CurrentState && condition())
            {
                Play(to, duration);
                break;
            }
        }
        _pendingDt += dt;
    }

    /// <summary>Write the current pose: the active state's node, plus the decaying offset of the last switch.</summary>
    public void Evaluate(Pose output)
    {
        if (CurrentState is null) return;
        _states[CurrentState].Evaluate(output, _pendingDt);
        float dt = _pendingDt;
        _pendingDt = 0f;
        if (_pendingBlend >= 0f && _hasLast)
        {
            _inertializer.Transition(_last, output, _pendingBlend);
            dt = 0f;
        }
        _pendingBlend = -1f;
        _inertializer.Apply(output, dt, output);
        _last.CopyFrom(output);
        _hasLast = true;
    }
}
