namespace Lornera.Engine.Audio.Music;

using System;

/// <summary>Musical time to sample time and back.
///
/// Everything musical is expressed in <b>ticks</b>: 48 per quarter note (so 192 per bar at 4/4).
/// A song's tempo is a single number, BPM, which maps ticks onto real time:
///
/// <code>
///     seconds_per_beat = 60 / bpm
///     tick_seconds     = 60 / (bpm * 48)            // one tick, in seconds
///     tick_samples     = sample_rate * tick_seconds // one tick in samples (fractional)
/// </code>
///
/// Ticks are integers, so a pattern laid out in ticks stays on the beat grid. Time signatures are
/// stored as a numerator + denominator so bars can be derived from them.
/// </summary>
public readonly struct Timing
{
    public const int TicksPerBeat = 48;

    public readonly double Bpm;
    public readonly int SampleRate;
    public readonly int Numerator;
    public readonly int Denominator;

    public Timing(double bpm, int sampleRate, int numerator = 4, int denominator = 4)
    {
        // A non-positive BPM becomes 120, so SecondsPerTick never divides by zero.
        Bpm = bpm <= 0 ? 120 : bpm;
        SampleRate = sampleRate < 1 ? 48000 : sampleRate;
        Numerator = numerator < 1 ? 4 : numerator;
        Denominator = denominator < 1 ? 4 : denominator;
    }

    /// <summary>Seconds per tick (a quarter note is <see cref="TicksPerBeat"/> ticks).</summary>
    public double SecondsPerTick => 60.0 / (Bpm * TicksPerBeat);

    /// <summary>Fractional samples per tick.</summary>
    public double FramesPerTick => SampleRate * SecondsPerTick;

    /// <summary>Ticks per bar, derived from the time signature: bar = 192 * num / den.</summary>
    public int TicksPerBar => TicksPerBeat * 4 * Numerator / Denominator;

    /// <summary>
    /// At 120 BPM and 48000 Hz, one tick is 60/5760 s, i.e. 500 frames.
    /// </summary>
    public double TicksToFrames(double ticks) => ticks * FramesPerTick;
    public double FramesToTicks(double frames) => frames / FramesPerTick;
    public double TicksToSeconds(double ticks) => ticks * SecondsPerTick;
    public double SecondsToTicks(double seconds) => seconds / SecondsPerTick;

    /// <summary>
    /// Rounded to the nearest whole tick. Math.Round's default rounds exact halves to even.
    /// </summary>
    public int BarsToTicks(double bars) => (int)Math.Round(bars * TicksPerBar);
    public int BeatsToTicks(double beats) => (int)Math.Round(beats * TicksPerBeat);

    /// <summary>Convert an absolute tick to (bar, beat, tick) with 1-based bar and beat.</summary>
    public (int bar, int beat, int tick) BarBeat(double absoluteTick)
    {
        // Negative ticks clamp to 0. At 4/4, tick 250 gives bar 1 remainder 58, beat 1 remainder
        // 10, returned as (2, 2, 10).
        int t = (int)Math.Floor(absoluteTick);
        if (t < 0) t = 0;
        int bar = t / TicksPerBar;
        int inBar = t - bar * TicksPerBar;
        int beat = inBar / TicksPerBeat;
        int tick = inBar - beat * TicksPerBeat;
        return (bar + 1, beat + 1, tick);
    }
}
