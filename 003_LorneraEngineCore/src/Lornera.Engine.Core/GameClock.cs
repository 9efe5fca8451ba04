namespace Lornera.Engine.Core;

/// <summary>
/// Central monotonic clock of the engine.
///
/// Deliberately decoupled from wall time: the authoritative clock is driven by the fixed
/// simulation tick counter (<see cref="TickCount"/>), never by a stopwatch. This is what
/// keeps the simulation deterministic and reproducible across machines and replays
/// (Quake-style authoritative tick clock).
/// </summary>
public sealed class GameClock
{
    public const int DefaultTickRate = 30;

    private double _timeScale = 1.0;
    private bool _paused;
    private int _pendingSingleSteps;

    public GameClock(int tickRate = DefaultTickRate)
    {
        // A rate below 1 would make the step infinite or negative.
        if (tickRate < 1) throw new System.ArgumentOutOfRangeException(nameof(tickRate));
        TickRate = tickRate;
        // Example: 30 ticks per second gives ≈0.0333 s per tick, so 90 ticks report TotalSeconds
        // as 3.0.
        FixedDeltaSeconds = 1.0 / tickRate;
        // Derived once here so every consumer uses the same fixed-point step, matching the double
        // step.
        FixedDelta = Fixed32.FromDouble(FixedDeltaSeconds);
    }

    /// <summary>Simulation ticks per second (e.g. 30 or 60).</summary>
    public int TickRate { get; }

    /// <summary>Wall-time seconds represented by a single simulation tick.</summary>
    public double FixedDeltaSeconds { get; }

    /// <summary>The same fixed step expressed as deterministic fixed-point seconds.</summary>
    public Fixed32 FixedDelta { get; }

    /// <summary>Number of fixed simulation ticks elapsed — the authoritative clock.</summary>
    public long TickCount { get; private set; }

    /// <summary>Simulated total elapsed time (never wall-clock).</summary>
    public double TotalSeconds => TickCount * FixedDeltaSeconds;

    /// <summary>Global simulation speed multiplier (pass-through ready; not yet applied).</summary>
    public double TimeScale
    {
        get => _timeScale;
        set
        {
            // NaN fails `value < 0` because every NaN comparison is false, so it needs its own
            // test.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                throw new System.ArgumentOutOfRangeException(nameof(value), "Time scale must be finite and non-negative.");
            _timeScale = value;
        }
    }

    /// <summary>Pause flag — wired for later phases (logic uses the fixed tick).</summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            // Setting the current value again raises no PauseChanged.
            if (_paused == value) return;
            _paused = value;
            // Unpausing discards queued single steps so they cannot run during a later pause.
            if (!value) _pendingSingleSteps = 0;
            // Raised after the field changes, so handlers read the new Paused value.
            PauseChanged?.Invoke(value);
        }
    }

    /// <summary>Queued one-tick requests that can bypass pause without touching wall time.</summary>
    public int PendingSingleSteps => _pendingSingleSteps;

    /// <summary>Requests exactly one fixed tick while paused. Does not alter time scale.</summary>
    public void SingleStep()
    {
        if (!_paused) throw new System.InvalidOperationException("Single-step is only available while the game clock is paused.");
        // Keeps the pending-step counter from overflowing.
        if (_pendingSingleSteps == int.MaxValue) throw new System.InvalidOperationException("Too many single-step requests are pending.");
        _pendingSingleSteps++;
    }

    /// <summary>Attempts to consume one previously queued single-step request.</summary>
    public bool TryConsumeSingleStep()
    {
        // Steps are only consumed while paused. With none queued this returns false and changes
        // nothing.
        if (!_paused || _pendingSingleSteps == 0) return false;
        _pendingSingleSteps--;
        return true;
    }

    public event System.Action<bool>? PauseChanged;

    /// <summary>Called by the engine loop once per fixed tick.</summary>
    public void AdvanceTick() => TickCount++;

    /// <summary>Reset for deterministic replay from a known state (e.g. load game).</summary>
    public void Reset()
    {
        // Paused, TimeScale and TickRate are kept, and no PauseChanged is raised.
        TickCount = 0;
        _pendingSingleSteps = 0;
    }
}
