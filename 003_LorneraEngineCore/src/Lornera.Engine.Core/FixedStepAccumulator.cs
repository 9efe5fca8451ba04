namespace Lornera.Engine.Core;

/// <summary>
/// Converts a variable frame delta into zero-or-more fixed simulation ticks (the classic
/// fix-your-timestep accumulator). The remainder <see cref="Alpha"/> lets any renderer
/// interpolate between the previous and current simulation state.
/// </summary>
public sealed class FixedStepAccumulator
{
    private readonly double _fixedDelta;
    private double _accumulator;

    /// <summary>Safety cap on ticks run in a single frame to avoid the spiral of death.</summary>
    public int MaxTicksPerFrame { get; set; } = 8;

    public FixedStepAccumulator(double fixedDeltaSeconds)
    {
        if (fixedDeltaSeconds <= 0) throw new System.ArgumentOutOfRangeException(nameof(fixedDeltaSeconds));
        _fixedDelta = fixedDeltaSeconds;
    }

    public FixedStepAccumulator(GameClock clock) : this(clock.FixedDeltaSeconds) { }

    /// <summary>Interpolation factor in [0,1) between the last and current simulation state.</summary>
    public double Alpha => _accumulator / _fixedDelta;

    /// <summary>
    /// Feed one frame's elapsed time; returns how many fixed ticks the caller must run.
    /// </summary>
    public int Accumulate(double frameSeconds)
    {
        // Negative deltas are clamped so the accumulator never goes below zero, which keeps Alpha
        // in [0,1).
        if (frameSeconds < 0) frameSeconds = 0;
        _accumulator += frameSeconds;

        int ticks = 0;
        // Example at 30 Hz (step ≈0.0333 s): a 0.05 s frame yields one tick and leaves ≈0.0167 s,
        // so Alpha ≈0.5.
        while (_accumulator >= _fixedDelta && ticks < MaxTicksPerFrame)
        {
            _accumulator -= _fixedDelta;
            ticks++;
        }

        // Guard against runaway accumulation when the cap above is hit.
        if (_accumulator >= _fixedDelta) _accumulator %= _fixedDelta;
        // When the cap is hit, whole excess steps are dropped. With a 0.1 s step and a cap of 8, a
        // 1.05 s frame runs 8 ticks and keeps ≈0.05 s.
        return ticks;
    }

    public void Reset() => _accumulator = 0;
}
