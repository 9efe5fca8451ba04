namespace Lornera.Engine.Audio.Music;

public sealed class MusicTransport
{
    private Timing _timing;
    private MusicEngine? _owner;
    public bool Playing { get; internal set; }
    public bool Paused { get; internal set; }
    public double PositionTicks { get; internal set; }
    public bool LoopEnabled { get; internal set; }
    public double LoopStartTick { get; internal set; }
    public double LoopEndTick { get; internal set; }
    public double EndTick { get; internal set; }
    /// <summary>
    /// This default timing serves an unconfigured transport until Configure or Clear replaces it.
    /// </summary>
    public MusicTransport() { _timing = new Timing(120, 48_000, 4, 4); Clear(_timing); }
    internal void Configure(Timing timing, Song song)
    {
        _timing = timing;
        var barTicks = timing.TicksPerBar;
        LoopEnabled = song.LoopEnabled;
        // Bars become ticks. For example, bar 2 at 1,920 ticks per bar is tick 3,840.
        LoopStartTick = song.LoopStartBar * (double)barTicks;
        LoopEndTick = song.LoopEndBar * (double)barTicks;
        // An empty or inverted loop range is coerced to one bar so the transport
        // never enters a perpetual zero-sample loop.
        if (LoopEndTick <= LoopStartTick) LoopEndTick = LoopStartTick + barTicks;
        EndTick = song.LengthTicks;
        // Lengths under one bar are raised to a full bar, matching Clear. EndTick is never below
        // TicksPerBar.
        if (EndTick < barTicks) EndTick = barTicks;
    }
    internal void Clear(Timing timing)
    {
        _timing = timing; Playing = false; Paused = false; PositionTicks = 0;
        LoopEnabled = false; LoopStartTick = 0; LoopEndTick = timing.TicksPerBar; EndTick = timing.TicksPerBar;
    }
    internal void Bind(MusicEngine owner) => _owner = owner;
    /// <summary>Starts playback, delegating to the owning engine when one is bound.</summary>
    public void Play(bool restart = true)
    {
        if (_owner is not null) _owner.Play(restart);
        else PlayCore(restart);
    }
    /// <summary>
    /// The public methods reach the Core methods only when no engine is bound.
    /// </summary>
    internal void PlayCore(bool restart = true)
    {
        if (restart) PositionTicks = LoopEnabled ? LoopStartTick : 0;
        Playing = true; Paused = false;
    }
    /// <summary>Stops playback, delegating to the owning engine when one is bound.</summary>
    public void Stop()
    {
        if (_owner is not null) _owner.Stop();
        else StopCore();
    }
    internal void StopCore()
    {
        // Stop rewinds to the loop start when looping is enabled, otherwise to 0. Pause keeps the
        // position.
        Playing = false; Paused = false; PositionTicks = LoopEnabled ? LoopStartTick : 0;
    }
    /// <summary>Pauses or resumes playback while keeping the transport position.</summary>
    public void Pause(bool paused)
    {
        if (_owner is not null) _owner.Pause(paused);
        else PauseCore(paused);
    }
    internal void PauseCore(bool paused) => Paused = paused;
    /// <summary>Moves to a second-based position, delegating to the owning engine when one is bound.</summary>
    public void Seek(double seconds)
    {
        if (_owner is not null) _owner.Seek(seconds);
        else SeekTicksCore(_timing.SecondsToTicks(seconds));
    }
    /// <summary>Moves to a tick position, delegating to the owning engine when one is bound.</summary>
    public void SeekTicks(double ticks)
    {
        if (_owner is not null) _owner.SeekTicks(ticks);
        else SeekTicksCore(ticks);
    }
    internal void SeekTicksCore(double ticks)
    {
        // NaN and infinities reset to 0 and negatives clamp to 0. There is no upper bound against
        // EndTick.
        PositionTicks = double.IsFinite(ticks) ? Math.Max(0, ticks) : 0;
    }
    public double PositionSeconds => _timing.TicksToSeconds(PositionTicks);
    public (int Bar, int Beat, int Tick) BarBeat => _timing.BarBeat(PositionTicks);
}
