using System;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// The network tick clock of one manager: one tick per <see cref="NetworkManager.Pump"/>, with the
/// tick hooks the runtime and behaviours subscribe to, and the measured round-trip time.
/// </summary>
public sealed class TimeManager
{
    /// <param name="tickRate">Ticks per second.</param>
    public TimeManager(int tickRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);
        TickRate = tickRate;
        TickDelta = 1.0 / tickRate;
    }

    /// <summary>Ticks per second.</summary>
    public int TickRate { get; }

    /// <summary>Seconds per tick.</summary>
    public double TickDelta { get; }

    /// <summary>The current tick. A client takes the server's tick at its handshake and nudges it after each ping.</summary>
    public uint Tick { get; set; }

    /// <summary>Smoothed round-trip time to the server, in seconds; 0 before the first ping.</summary>
    public double RoundTripTime { get; private set; }

    /// <summary>Half of <see cref="RoundTripTime"/>: the one-way latency estimate.</summary>
    public double HalfRoundTripTime => RoundTripTime / 2.0;

    /// <summary>Raised on each tick: simulation and capture.</summary>
    public event Action? OnTick;

    /// <summary>Raised after <see cref="OnTick"/>: state flush, culling and pings.</summary>
    public event Action? OnPostTick;

    /// <summary>Feeds one round-trip sample, in seconds; later samples are smoothed (1/8 gain).</summary>
    public void SetRoundTripTime(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) return;
        RoundTripTime = RoundTripTime == 0 ? seconds : RoundTripTime + (seconds - RoundTripTime) / 8.0;
    }

    /// <summary>Advances one tick and raises <see cref="OnTick"/>, then <see cref="OnPostTick"/>.</summary>
    public void Advance()
    {
        Tick++;
        OnTick?.Invoke();
        OnPostTick?.Invoke();
    }
}
