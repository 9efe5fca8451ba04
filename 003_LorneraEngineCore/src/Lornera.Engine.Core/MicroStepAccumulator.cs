namespace Lornera.Engine.Core;

/// <summary>
/// Converts a variable frame's elapsed MICROSECONDS into 0..n fixed-duration steps using an
/// integer microsecond remainder (exact accumulate/drain, no float drift).
/// </summary>
public sealed class MicroStepAccumulator
{
    private readonly long _fixedMicros;
    private long _accumMicros;

    /// <summary>Safety cap on steps run in one frame (spiral-of-death guard).</summary>
    public int MaxTicksPerFrame { get; set; } = 8;

    /// <summary>
    /// Steps shorter than 1 µs are raised to 1, so Alpha and the modulo never divide by zero.
    /// </summary>
    public MicroStepAccumulator(long fixedMicros) { _fixedMicros = fixedMicros < 1 ? 1 : fixedMicros; }
    /// <summary>
    /// Rounds to whole microseconds. Example: 1/30 s becomes 33333 µs, so 30 steps cover 999,990
    /// µs, not exactly one second.
    /// </summary>
    public MicroStepAccumulator(double fixedDeltaSeconds) : this((long)System.Math.Round(fixedDeltaSeconds * 1_000_000.0)) { }

    public long FixedMicros => _fixedMicros;

    /// <summary>Interpolation factor in [0,1) between the last and current state.</summary>
    public double Alpha => (double)_accumMicros / _fixedMicros;

    /// <summary>Feed one frame's elapsed microseconds; returns steps to run this frame.</summary>
    public int Accumulate(long frameMicros)
    {
        if (frameMicros < 0) frameMicros = 0;
        _accumMicros += frameMicros;
        int n = 0;
        while (_accumMicros >= _fixedMicros && n < MaxTicksPerFrame) { _accumMicros -= _fixedMicros; n++; }
        // Same cap rule as the double accumulator: excess whole steps are dropped and only the
        // sub-step remainder is kept.
        if (_accumMicros >= _fixedMicros) _accumMicros %= _fixedMicros;
        return n;
    }

    /// <summary>
    /// Each frame is rounded to the nearest microsecond before it is added, so rounding error can
    /// build up across frames.
    /// </summary>
    public int Accumulate(double frameSeconds) => Accumulate((long)System.Math.Round(frameSeconds * 1_000_000.0));

    public void Reset() => _accumMicros = 0;
}
