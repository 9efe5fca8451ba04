namespace Lornera.Engine.Scene.Animation;

/// <summary>A flipbook clip: a sequence of sheet frame indices, each shown for its own duration in seconds, plus named events fired on entering a sequence position.</summary>
public sealed class SpriteAnimation
{
    readonly List<(int Index, string Name)> _events = new();

    public SpriteAnimation(string name, int[] frames, float[] durations, bool loop)
    {
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(durations);
        if (frames.Length == 0 || frames.Length != durations.Length)
            throw new ArgumentException("A sprite animation needs one duration per frame and at least one frame.");
        foreach (float d in durations)
            if (!float.IsFinite(d) || d <= 0f)
                throw new ArgumentOutOfRangeException(nameof(durations), "Frame durations must be finite and positive.");
        Name = name ?? "";
        Frames = frames;
        Durations = durations;
        Loop = loop;
        foreach (float d in durations) TotalDuration += d;
    }

    public string Name { get; }
    public int[] Frames { get; }
    public float[] Durations { get; }
    public bool Loop { get; }
    public float TotalDuration { get; }
    public IReadOnlyList<(int Index, string Name)> Events => _events;

    /// <summary>Attach an event to sequence position <paramref name="index"/>.</summary>
    public void AddEvent(int index, string name)
    {
        if ((uint)index >= (uint)Frames.Length) throw new ArgumentOutOfRangeException(nameof(index));
        _events.Add((index, name ?? ""));
    }
}

/// <summary>Plays a <see cref="SpriteAnimation"/>: advance with <see cref="Update"/>, read <see cref="CurrentFrame"/> (the sheet frame index).</summary>
public sealed class SpriteAnimator
{
    SpriteAnimation? _animation;
    int _index;
    float _elapsed;

    public SpriteAnimation? Animation => _animation;
    public float Speed { get; set; } = 1f;
    /// <summary>Sheet frame shown now; -1 before anything plays.</summary>
    public int CurrentFrame => _animation is null ? -1 : _animation.Frames[_index];
    /// <summary>True once a non-looping animation has shown its last frame for its full duration.</summary>
    public bool IsFinished { get; private set; }
    /// <summary>Raised with the event name each time playback enters a position carrying events.</summary>
    public event Action<string>? EventFired;

    public void Play(SpriteAnimation animation, bool restart = true)
    {
        ArgumentNullException.ThrowIfNull(animation);
        if (!restart && ReferenceEquals(animation, _animation)) return;
        _animation = animation;
        _index = 0;
        _elapsed = 0f;
        IsFinished = false;
        Fire(0);
    }

    public void Update(float dt)
    {
        if (_animation is null || IsFinished || !(dt > 0f)) return;
        _elapsed += dt * Speed;
        // Bounded: a huge dt on a looping clip skips whole loops instead of spinning.
        if (_animation.Loop && _elapsed > _animation.TotalDuration * 2f)
            _elapsed %= _animation.TotalDuration;
        while (_elapsed >= _animation.Durations[_index])
        {
            if (_index + 1 >= _animation.Frames.Length && !_animation.Loop)
            {
                IsFinished = true;
                _elapsed = _animation.Durations[_index];
                return;
            }
            _elapsed -= _animation.Durations[_index];
            _index = (_index + 1) % _animation.Frames.Length;
            Fire(_index);
        }
    }

    void Fire(int index)
    {
        if (EventFired is null) return;
        foreach (var (i, name) in _animation!.Events)
            if (i == index) EventFired(name);
    }
}
